/*
 * Tracks which property rows are selected across all categories and handles click, Ctrl-click and
 * Shift-click selection over a flat list of every property in category order. The selected flag
 * lives on each PropertiesPropertyPresenter. This class changes those flags and then calls
 * CallSelectionChanged, once per click or per batch, which raises OnSelectionChanged and then
 * updates IsAnySelected. The selected count is cached and recounted only after a change event. The
 * query methods walk the categories to collect selected rows, their attributes or their
 * categories.
 */
using PropsHelper;
using System;
using System.Collections.Generic;
using UnityEngine;
using static ralveto.Project.Props5;

public class PropertiesSelection 
{
	public EventedProperty<bool> IsAnySelected = new EventedProperty<bool>();
	/// <summary>
	/// Anchor for Shift ranges. Plain clicks and Ctrl clicks set it; Shift clicks leave it
	/// unchanged.
	/// </summary>
	PropertiesPropertyPresenter selectionPivot;

	List<PropertiesPropertyPresenter> bufferProperties = new List<PropertiesPropertyPresenter>(); //temporary object for using to avoid unnecessary GC allocation 

	List<PropertiesCategoryPresenter> categories = new List<PropertiesCategoryPresenter>();
	public SelectionState allSelectionState = SelectionState.NONE;

	public PropertiesSelection(List<PropertiesCategoryPresenter> categories)
	{
		this.categories = categories;
		selectedAttribValue = new HashSet<AttribValue>();

		// Subscribed in the constructor so each CallSelectionChanged marks Count dirty. Changes
		// made with callSelectionChanged set to false leave the count stale until the next event.
		OnSelectionChanged += () => { selectedCountIsDirty = true; };
	}

	public event Action OnSelectionChanged;

	bool selectedCountIsDirty = false;
	int cachedCount = 0;
	public int Count
	{
		get
		{
			if (selectedCountIsDirty)
			{
				selectedCountIsDirty = false;
				cachedCount = 0;
				foreach (var c in categories)
				{
					c.ForEachProp(p => { if (p.IsSelected) cachedCount++; });
				}
			}
			return cachedCount;
		}
	}

	public bool AreAllSelectedPropsFavorite()
	{
		// An empty selection counts as not all favorite.
		if (Count == 0)
		{
			return false;
		}
		var props = GetSelectedProperties();
		bool result = true;
		foreach (var p in props)
		{
			if (!p.isFavorite)
			{
				result = false;
				break;
			}
		}
		return result;
	}

	public void SetIsSelectToAll(bool select)
	{
		foreach (var c in categories)
		{
			c.ForEachProp(p =>
			{
				// Only rows whose state differs are changed, and the change event fires once at
				// the end instead of once per row.
				if (p.IsSelected != select)
				{
					ToggleIsSelected(p, select, false);
				}
			}
			);
		}
		CallSelectionChanged();
	}

	public void ClearSelected(bool callSelectionChanged)
	{
		allSelectionState = SelectionState.NONE;
		foreach (var c in categories)
		{
			c.ForEachProp(p => ToggleIsSelected(p, false, false));
		}

		if (callSelectionChanged)
		{
			CallSelectionChanged();
		}
	}

	public void SelectCategory(PropertiesCategoryPresenter cat)
	{
		// A category with no selected rows gets all its rows selected; a partly or fully selected
		// category is cleared instead.
		bool needSelect = cat.selectionState == SelectionState.NONE;
		cat.ForEachProp(prop => { if (prop.IsSelected == needSelect) return; ToggleIsSelected(prop, needSelect, false); });
		CallSelectionChanged();
	}

	//returns finale state
	public bool SelectProperty(PropertiesPropertyPresenter data, bool ctrl)
	{
		bool shift = InputHelper.IsAnyShiftPressed;
		if (!ctrl)
		{
			ctrl = InputHelper.IsAnyControlPressed;
		}
		// The return value is the clicked row's selection state before the click, flipped.
		bool finaleState = !data.IsSelected;
		if (shift)
		{
			bufferProperties.Clear();
			BuildPropertiesList(bufferProperties);
			// The range runs from the pivot to the clicked row, both included: a pivot at 5 and a
			// click at 2 give rows 2 to 5.
			var bounds = GetMinMaxSelectionIndexes(data, bufferProperties);
			int min = bounds.Item1;
			int max = bounds.Item2;

			if (!ctrl)
			{
				ClearSelected(false);
			}

			for (int i = min; i <= max; i++)
			{
				var current = bufferProperties[i];
				// With Ctrl, the whole range takes the clicked row's flipped state, so Ctrl+Shift
				// on a selected row deselects the range. The event fires once, on the last row.
				ToggleIsSelected(current, ctrl ? finaleState : true, i == max);
			}
			bufferProperties.Clear();
		}
		else
		{
			if (ctrl)
			{
				// The two-argument overload flips this one row and raises the change event.
				ToggleIsSelected(data, true);
			}
			else
			{
				ClearSelected(false);
				ToggleIsSelected(data, true, true);
			}
			selectionPivot = data;
		}

		return finaleState;
	}

	private void BuildPropertiesList(List<PropertiesPropertyPresenter> list)
	{
		foreach (var c in categories)
		{
			c.ForEachProp(p => { list.Add(p); });
		}
	}

	private void ToggleIsSelected(PropertiesPropertyPresenter data, bool callSelectionChanged)
	{
		ToggleIsSelected(data, !data.IsSelected, callSelectionChanged);
	}

	private void ToggleIsSelected(PropertiesPropertyPresenter data, bool value, bool callSelectionChanged)
	{
		data.SetIsSelected(value);
		if (callSelectionChanged)
		{
			CallSelectionChanged();
		}
	}

	private void CallSelectionChanged()
	{
		OnSelectionChanged?.Invoke();
		// IsAnySelected is updated after the OnSelectionChanged listeners run, so those listeners
		// still see its previous value.
		IsAnySelected.Value = RefreshIsAnySelected();
	}

	private (int, int) GetMinMaxSelectionIndexes(PropertiesPropertyPresenter data, List<PropertiesPropertyPresenter> list)
	{
		// A null pivot, or one no longer in the list, falls back to the first row.
		int pivotIndex = selectionPivot == null ? 0 : list.IndexOf(selectionPivot);

		if (pivotIndex < 0)
		{
			pivotIndex = 0;
		}

		int dataIndex = list.IndexOf(data);

		int min = Mathf.Min(pivotIndex, dataIndex);
		int max = Mathf.Max(pivotIndex, dataIndex);
		return (min, max);
	}

	public IEnumerable<PropertiesCategoryPresenter> GetEnumerationOfCategoriesWithOnOrMoreSelectedProps()
	{
		foreach (var cat_pres in categories)
		{
			if (cat_pres.selectionState == SelectionState.NONE)
			{
				continue;
			}
			else 
			{
				yield return cat_pres;
			}
		}
	}

	HashSet<AttribValue> selectedAttribValue;

	public List<AttribValue> GetSelectedAttribs()
	{
		selectedAttribValue.Clear();

		foreach (var cat_pres in categories)
		{
			cat_pres.ForEachProp(p =>
			{
				if (p.IsSelected)
				{
					// The set drops duplicates, so rows sharing one AttribValue give one entry.
					// The set is emptied again after copying so it keeps no references between
					// calls.
					selectedAttribValue.Add(p.attribValue);
				}
			});
			
		}

		var result = new List<AttribValue>(selectedAttribValue);
		selectedAttribValue.Clear();

		return result;
	}
	

	public List<PropertiesPropertyPresenter> GetSelectedProperties()
	{
		List<PropertiesPropertyPresenter> properties = new List<PropertiesPropertyPresenter>();

		foreach (var cat_pres in categories)
		{
			cat_pres.ForEachProp(p =>
			{
				if (p.IsSelected)
				{
					properties.Add(p);
				}
			});
		}
		return properties;
	}

	public List<PropertiesPropertyPresenter> GetSelectedUserProperties()
	{
		var result = new List<PropertiesPropertyPresenter>();
		foreach (var cat_pres in categories)
		{
			// Only categories created by the user are searched.
			if (cat_pres.CreatedByUser)
			{
				foreach (var prop in cat_pres.props)
				{
					if (prop.IsSelected)
					{
						result.Add(prop);
					}
				}
			}
		}
		return result;
	}

	bool RefreshIsAnySelected()
	{
		foreach (var cat_pres in categories)
		{
			bool selected = false;
			cat_pres.ForEachProp(p =>
			{
				if (p.IsSelected)
				{
					selected = true;
				}
			});
			// Returns at the first category that has a selected row.
			if (selected)
			{
				return true;
			}
		}
		return false;
	}
}
