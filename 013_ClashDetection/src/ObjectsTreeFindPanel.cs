/*
 * Turns the text submitted in a find field into a property query and runs it over the scene
 * through HelperV5.ApplySearchToScene. A toggle, on by default, wraps the text query in a set
 * resolved to first objects and adds an extra no-results message. Each search is also recorded in
 * Statistics together with that flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using aux;
using UnityEngine;
using UnityEngine.UI;
using vim;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using ui6;
using UnityEngine.Events;

public class ObjectsTreeFindPanel : MonoBehaviour
{
	public enum SearchResult
	{
		Ok,
		NoTreeModel,
		SelectionFailed,
		NoItemsFound
	}

	[SerializeField]
	private InputField findInputField;

	[SerializeField]
	private ToggleButton6 searchForFirstObjectsOnlyTgl;

	private bool searchForFirstObjectsOnly = true;

	public bool IsFocused()
	{
		return findInputField.isFocused;
	}

	private void Awake()
	{
		findInputField.onEndEdit.AddListener(InputField_OnEndChange);
		searchForFirstObjectsOnlyTgl.OnClick.AddListener(HandleToggleFirstObjectsSearch);
		RefreshFirstObjectsSearchState();
	}

	private void RefreshFirstObjectsSearchState()
	{
		searchForFirstObjectsOnlyTgl.SetState(searchForFirstObjectsOnly);
	}

	private void HandleToggleFirstObjectsSearch()
	{
		searchForFirstObjectsOnly = !searchForFirstObjectsOnly;
		RefreshFirstObjectsSearchState();
	}

	private void InputField_OnEndChange(string str)
	{
		if (!WasInputCanceled(findInputField))
		{
			StartFind(str);
		}
	}

	/// <summary>
	/// On non-tablet devices, ending an edit counts as a submit only if Return or keypad Enter is
	/// held at that moment, so leaving the field by clicking away starts no search; tablets use the
	/// field's wasCanceled instead, and a null field counts as not canceled.
	/// </summary>
	private bool WasInputCanceled(InputField inputField)
	{
		if (!GlobalObservers.Is_Tablet.Value)
		{
			return !IsAnyEnterPressed();
		}
		return inputField?.wasCanceled ?? false;
	}

	private bool IsAnyEnterPressed()
	{
		return Input.GetKey(KeyCode.Return) || Input.GetKey(KeyCode.KeypadEnter);
	}

	private void StartFind(string findString)
	{
		// Null or empty text starts no search.
		if (string.IsNullOrEmpty(findString))
		{
			return;
		}
		Set data = BuildSet(findString);
		SetCondition condition = new SetCondition(null, data);
		string endMessage = string.Empty;
		if (searchForFirstObjectsOnly)
		{
			// A message is passed only in first-objects mode; otherwise it stays empty.
			endMessage = "\r\n\r\n" + UserText.NoItemsFoundInObjectsTreeWithElementOnlyEnabled;
		}
		Statistics.AddStat(StatActionType.FindInObjectTree, "ElementsOnly", searchForFirstObjectsOnly.ToString());
		HelperV5.ApplySearchToScene(condition, true, true, OnEndSearchingHandler, endMessage);
	}

	private void OnEndSearchingHandler(SearchResult result)
	{
		switch (result)
		{
		case SearchResult.Ok:
			// After a successful search on a non-tablet device the field is focused again; every
			// other result is logged as an error.
			if (!GlobalObservers.Is_Tablet.Value)
			{
				findInputField.ActivateInputField();
			}
			break;
		default:
			Debug.LogError($"Search result: {result}");
			break;
		}
	}

	private Set BuildSet(string findString)
	{
		// In first-objects mode, the plain text set (resolution Any) is nested as a SetCondition
		// inside a Selected-mode SmartSelectionCondition, and that condition is the only token of
		// an outer set resolved with FirstObject.
		if (searchForFirstObjectsOnly)
		{
			Set set = new Set(IsPruneBelow: false, Set.ResolutionEnum.Any, new List<Set.Token>
			{
				GetFindStringToken(findString)
			});
			return new Set(IsPruneBelow: false, Set.ResolutionEnum.FirstObject, new List<Set.Token>
			{
				new Set.Token(Set.TokenEnum.Condition, new SmartSelectionCondition(SmartSelectionCondition.ModeEnum.Selected, new List<Condition>
				{
					new SetCondition(null, set)
				}))
			});
		}
		return new Set(IsPruneBelow: false, Set.ResolutionEnum.Any, new List<Set.Token>
		{
			GetFindStringToken(findString)
		});
	}

	private Set.Token GetFindStringToken(string findString)
	{
		// Matches items whose property display string contains the text, with category and
		// property naming taken from EvvirelNameAttrib.
		PropertyCondition.FlagsEnum flags = PropertyCondition.FlagsEnum.CheckNameIfItemSubtype;
		PropertyCondition.NameType categoryNameType = EntityAttributes.EvvirelNameAttrib.CategoryAsNameType;
		PropertyCondition.NameType propertyNameType = EntityAttributes.EvvirelNameAttrib.PropertyAsNameType;
		PropertyCondition.DataType dataType = new PropertyCondition.DataType(PropertyCondition.DataType.TypeEnum.DisplayString, new List<Value>
		{
			new Value(AttribBase.ValueType.String, findString)
		});
		PropertyCondition.TestEnum test = PropertyCondition.TestEnum.contains;
		return new Set.Token(Set.TokenEnum.Condition, new PropertyCondition(flags, categoryNameType, propertyNameType, dataType, test));
	}
}
