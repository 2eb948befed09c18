/*
 * Holds the fixed table of visual operations and the filter tabs each belongs to, and builds the
 * add-operation dropdown from it. Each OperationFilterData registers itself into the owning
 * instance's list from its constructor, so the order of constructor calls is the order of dropdown
 * entries. IsFiltered answers whether an operation is hidden under the selected filter tab.
 */
using AppProfiler;
using static SceneBuilder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public class AppearanceProfilerFilterData
{
	public class OperationFilterData
	{
		public VisualOperationEnum Operation;

		public FilterEnum[] Filters;

		public string Name => aux.UserText.GetVisualOperationName(Operation);

		public bool CanAddToOptionsList { get; private set; } = true;


		/// <summary>
		/// A second rule for the same operation is logged and not added, so the first registration
		/// wins.
		/// </summary>
		public OperationFilterData(AppearanceProfilerFilterData filterData, VisualOperationEnum operation, bool addToOptionList, params FilterEnum[] filters)
		{
			Operation = operation;
			Filters = filters;
			CanAddToOptionsList = addToOptionList;
			OperationFilterData appearanceProfilerFilterData = filterData.operationsList.Find((OperationFilterData o) => o.Operation == operation);
			if (appearanceProfilerFilterData != null)
			{
				Debug.LogError("Already has rule for this operation: " + operation);
			}
			else
			{
				filterData.operationsList.Add(this);
			}
		}

		/// <summary>
		/// Returns true when the filter is absent from Filters, meaning the operation is hidden
		/// under that tab: Hide with FilterEnum.Transparency gives true, Hide with FilterEnum.Hide
		/// gives false.
		/// </summary>
		public bool IsFiltered(FilterEnum filter)
		{
			for (int i = 0; i < Filters.Length; i++)
			{
				if (Filters[i] == filter)
				{
					return false;
				}
			}
			return true;
		}
	}

	private List<OperationFilterData> operationsList;

	public ReadOnlyCollection<OperationFilterData> OperationList;

	public AppearanceProfilerFilterData()
	{
		operationsList = new List<OperationFilterData>();
		new OperationFilterData(this, VisualOperationEnum.Hide, addToOptionList: true, FilterEnum.Hide);
		new OperationFilterData(this, VisualOperationEnum.Unhide, addToOptionList: true, FilterEnum.Hide);
		new OperationFilterData(this, VisualOperationEnum.Isolate, addToOptionList: true, FilterEnum.Hide);
		new OperationFilterData(this, VisualOperationEnum.IsolateInTransparency, addToOptionList: true, FilterEnum.Transparency);
		new OperationFilterData(this, VisualOperationEnum.Transparent, addToOptionList: true, FilterEnum.Transparency);
		new OperationFilterData(this, VisualOperationEnum.ResetTransparency, addToOptionList: false, FilterEnum.Transparency);
		new OperationFilterData(this, VisualOperationEnum.Color, addToOptionList: true, FilterEnum.Color);
		new OperationFilterData(this, VisualOperationEnum.ResetColor, addToOptionList: false, FilterEnum.Color);
		// Require and Unrequire have no filters, so they are hidden under every tab except All,
		// which the outer IsFiltered handles before reaching this list.
		new OperationFilterData(this, VisualOperationEnum.Require, addToOptionList: true);
		new OperationFilterData(this, VisualOperationEnum.Unrequire, addToOptionList: true);
		OperationList = operationsList.AsReadOnly();
	}

	/// <summary>
	/// Skips operations with CanAddToOptionsList false (ResetTransparency, ResetColor). The group
	/// rises after IsolateInTransparency and Color, so from startGroup 0, Hide through
	/// IsolateInTransparency land in group 0, Transparent and Color in 1, Require and Unrequire in
	/// 2, and 2 is returned.
	/// </summary>
	public int BuildVisualOptionsList(List<DropdownOptions> options, Action<VisualOperationEnum> action, int startGroup = 0, bool includeHideUnhideTooltip = false)
	{
		int groupIndex = startGroup;
		foreach (OperationFilterData operation in operationsList)
		{
			if (!operation.CanAddToOptionsList)
			{
				continue;
			}
			string name = operation.Name;
			string toolTip = string.Empty;
			if (includeHideUnhideTooltip && (operation.Operation == VisualOperationEnum.Hide || operation.Operation == VisualOperationEnum.Unhide))
			{
				// A null hotkey string becomes an empty tooltip.
				toolTip = input2.Input2.GetHideUnhideHotKeyString() ?? "";
			}
			options.Add(new DropdownOptions(name, null, null, delegate
			{
				action?.Invoke(operation.Operation);
			}, groupIndex, true, "", toolTip));
			if (DrawLineAfterOperation(operation.Operation))
			{
				groupIndex++;
			}
		}
		return groupIndex;
	}

	private bool DrawLineAfterOperation(VisualOperationEnum op)
	{
		if (op == VisualOperationEnum.Color || op == VisualOperationEnum.IsolateInTransparency)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// None and the All filter never hide anything; an operation with no registered rule logs an
	/// error and counts as hidden.
	/// </summary>
	public bool IsFiltered(VisualOperationEnum operation, FilterEnum filter)
	{
		if (operation == VisualOperationEnum.None || filter == FilterEnum.All)
		{
			return false;
		}
		OperationFilterData appearanceProfilerFilterData = operationsList.Find((OperationFilterData d) => d.Operation == operation);
		if (appearanceProfilerFilterData == null)
		{
			Debug.LogError("There is no rule for this operation " + operation);
			return true;
		}
		return appearanceProfilerFilterData.IsFiltered(filter);
	}
}
