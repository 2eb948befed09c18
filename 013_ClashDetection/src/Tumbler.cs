/*
 * Builds a segmented toggle row from a list of captioned values. Load spawns pooled toggles,
 * choosing the left, center or right prefab by position. It stores the values and the selected
 * index in a new TumblerModel and keeps each toggle's on state in step with the model through
 * SelectedIndexChanged. A click is turned into the clicked toggle's position in elements and
 * passed to the model. Clear recycles the toggles and detaches from the model, and Load calls it
 * itself before rebuilding.
 */
using iGUI;
using ui6;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class Tumbler : MonoBehaviour
{
	private List<ComplexToggle> elements = new List<ComplexToggle>();
	[SerializeField] public iGUI.iGUIContainer selfContainer;
	[SerializeField] private iGUIContainer container;

	[SerializeField] public float height;
	[SerializeField] private Tumbler.Prefabs prefabs;

	[Serializable]
	private class Prefabs
	{
		public bool arePoolsInitialized { get; private set; }

		
		[SerializeField]
		public ComplexToggle leftItemPrefab;
		[SerializeField]
		public ComplexToggle centerItemPrefab;
		[SerializeField]
		public ComplexToggle rightItemPrefab;
		/// <summary>
		/// Load calls this lazily on first use, and arePoolsInitialized stops it from running a
		/// second time.
		/// </summary>
		public void InitPools()
		{
			leftItemPrefab.CreatePool(1);
			centerItemPrefab.CreatePool();
			rightItemPrefab.CreatePool(1);
			arePoolsInitialized = true;
		}
	}
	public struct RefreshData<T>
	{
		public string localizableCaption;
		public string localizableTooltip;
		public T value;
	}

	private ITumblerIndexAccessor model;

	public ITumblerValueAccessor<T> Load<T>(List<RefreshData<T>> datas, int selectedIndex)
	{
		if (!prefabs.arePoolsInitialized)
		{
			prefabs.InitPools();
		}

		if (elements.Count > 0 || model != null)
		{
			Clear();
		}

		// A null or empty list leaves the tumbler empty and returns a null accessor, which
		// TumblerPresenter checks for.
		if (datas == null || datas.Count == 0)
		{
			return null;
		}

		// One item uses only the center prefab. Two items get left and right, and four get left,
		// center, center, right.
		if (datas.Count == 1)
		{
			CreateElement(prefabs.centerItemPrefab, datas[0].localizableCaption, datas[0].localizableTooltip);
		}
		else
		{
			for (var i = 0; i < datas.Count; i++)
			{
				var data = datas[i];
				ComplexToggle prefabItem;
				if (i == 0)
				{
					prefabItem = prefabs.leftItemPrefab;
				}
				else if (i == datas.Count - 1)
				{
					prefabItem = prefabs.rightItemPrefab;
				}
				else
				{
					prefabItem = prefabs.centerItemPrefab;
				}
				CreateElement(prefabItem, data.localizableCaption, data.localizableTooltip);
			}
		}

		container.refreshRect();
		var tumblerModel = new TumblerModel<T>();

		// Values keep the order of datas, so model index i matches elements[i].
		tumblerModel.Refresh(datas.ConvertAll(x => x.value), selectedIndex);
		this.model = tumblerModel;
		this.model.SelectedIndexChanged += RefreshElementsState;

		// Model Refresh raises no event, so the initial selection has to be pushed to the toggles
		// by hand.
		RefreshElementsState();
		return tumblerModel;
	}

	private void CreateElement(ComplexToggle prefab, string caption, string tooltip = null)
	{
		var element = ObjectPoolExtensions.Spawn(prefab, container.transform);
		element.SetText(caption);
		// An empty or null tooltip falls back to the caption text.
		element.SetTooltip(string.IsNullOrEmpty(tooltip) ? caption : tooltip);
		element.clickCallback += OnElementClicked;
		elements.Add(element);
	}

	private void OnElementClicked(ComplexToggle element)
	{
		// The toggle's list position becomes the model index. Clicking the toggle that is already
		// selected changes nothing, because the model ignores an unchanged index.
		var elementIndex = elements.IndexOf(element);
		model.SetSelectedIndex(elementIndex);
	}

	private void RefreshElementsState()
	{
		for (var i = 0; i < elements.Count; i++)
		{
			elements[i].SetState(i == model.CurrentSelectedIndex);
		}
	}

	public void Clear()
	{
		foreach (var element in elements)
		{
			// The handler is removed before recycling, so a pooled toggle reused elsewhere cannot
			// call back into this tumbler.
			element.clickCallback -= OnElementClicked;
			element.Recycle();
		}
		elements.Clear();

		if (model != null)
		{
			model.SelectedIndexChanged -= RefreshElementsState;
			// Clear empties the value list the model holds, which is the list ConvertAll built in
			// Load.
			model.Clear();
		}
		model = null;
	}
}
