/*
 * A row for the custom-property list, built either from a category name or from a user attribute.
 * Each row has a child list for nesting.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using ui6;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using aux;

public struct MCPData
{
	public string Category;
	public string Property;
	public string TypeName;
	public int Type;
	public PropertyCondition.NameType CategoryNameType;
	public ralveto.db.UserAttrib UserAttrib;
	public List<MCPData> childs;

	/// <summary>
	/// Builds a category row with an empty property and a Type of -1. UserAttrib is null, which
	/// separates it from attribute rows.
	/// </summary>
	public MCPData(PropertyCondition.NameType categoryNameType)
	{
		this.CategoryNameType = categoryNameType;

		this.Category = categoryNameType.Value;
		this.Property = "";
		this.TypeName = UserText.MCP_Category;
		this.Type = -1;

		this.childs = new List<MCPData>();
		this.UserAttrib = null;
	}

	/// <summary>
	/// Builds an attribute row from the attribute's display names and value type. CategoryNameType
	/// is null for these rows.
	/// </summary>
	public MCPData(ralveto.db.UserAttrib userAttrib)
	{
		this.UserAttrib = userAttrib;
		this.CategoryNameType = null;

		this.Category = userAttrib.category_display_name;
		this.Property = userAttrib.display_name;
		this.TypeName = HelperV5.GetCaption(userAttrib.ValueTypeAsDataTypeEnum);
		this.Type = userAttrib.value_type;

		this.childs = new List<MCPData>();
	}
}
