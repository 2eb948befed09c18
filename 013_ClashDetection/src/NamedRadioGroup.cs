// New in the build: written from its callers (DynamicComboBox, SuggesionContextMenu).
using System;
using System.Collections.Generic;
using System.Linq;
using ui.common;
using ui5;
using UnityEngine;

/// <summary>
/// An iGUI radio group built from models: one item view (a copy of itemPrefab under Holder) per
/// model that no IsNodeFilteredExternalChecher handler filters out, stacked from the top, titled
/// with the model's title; the selected model's view is on. A click on a view is reported and
/// changes nothing by itself. Views are rebuilt on the next LateUpdate after a refresh request,
/// while the group is visible.
/// </summary>
[RequireComponent(typeof(Area))]
public sealed class NamedRadioGroup : MonoBehaviour
{
	/// <summary>
	/// Matches a model's title against the search field's text (wildcards allowed); an empty text
	/// matches every model.
	/// </summary>
	public sealed class NodeSearchRequest : SearchRequest<INamed>
	{
		public NodeSearchRequest(SimpleFilterViewImpl view, int orderId = 0) : base(view, orderId)
		{
		}

		public override bool MatchFilter(INamed item)
		{
			if (!IsActive)
				return true;
			return item != null && wildcardRegex.IsMatch(item.Title ?? string.Empty);
		}
	}

	[SerializeField]
	private Element itemPrefab;

	[SerializeField]
	private float itemHeight = 30f;

	[SerializeField]
	private float spaceBetweenItems = 0f;

	[SerializeField]
	private float horizontalPadding = 20f;

	[SerializeField]
	private float minWidth = 100f;

	[SerializeField]
	private float maxWidth = 512f;

	private IReadOnlyCollection<INamed> models;
	private INamed _selectedItem;
	private readonly List<Element> views = new List<Element>();
	private readonly List<INamed> shownModels = new List<INamed>();
	private bool doesNeedRefresh;

	public Area Holder { get; private set; }

	/// <summary>
	/// Returning true hides a model.
	/// </summary>
	public event Func<INamed, bool> IsNodeFilteredExternalChecher;

	public event Action<INamed> OnSelectedItemWasChanged;
	public event Action<INamed> OnItemWasClicked;

	public IReadOnlyCollection<INamed> Models
	{
		get { return models; }
		set
		{
			if (ReferenceEquals(models, value))
				return;
			models = value;
			ResetView();
			FireRefreshRequest();
		}
	}

	public INamed SelectedItem
	{
		get { return _selectedItem; }
		set
		{
			if (Equals(_selectedItem, value))
				return;
			_selectedItem = value;
			FireRefreshRequest();
			if (OnSelectedItemWasChanged != null)
				OnSelectedItemWasChanged(_selectedItem);
		}
	}

	public void FireRefreshRequest()
	{
		doesNeedRefresh = true;
	}

	/// <summary>
	/// Drops every view; the next refresh builds them again for the models that pass.
	/// </summary>
	public void ResetView()
	{
		foreach (var view in views)
			if (view != null)
				view.Recycle();
		views.Clear();
		shownModels.Clear();
		FireRefreshRequest();
	}

	/// <summary>
	/// The height of the models that pass, stacked; 0 when none does.
	/// </summary>
	public float EstimateHeight()
	{
		var count = VisibleModels().Count();
		if (count == 0)
			return 0f;
		return count * itemHeight + (count - 1) * spaceBetweenItems;
	}

	/// <summary>
	/// The width of the longest title that passes, with padding, kept between minWidth and maxWidth.
	/// </summary>
	public float EstimateWidth()
	{
		var style = itemPrefab != null && itemPrefab.Style != null ? itemPrefab.Style : GUI.skin.label;
		var content = new GUIContent();
		var width = 0f;
		foreach (var model in VisibleModels())
		{
			content.text = model.Title;
			width = Mathf.Max(width, style.CalcSize(content).x);
		}
		return Mathf.Clamp(width + horizontalPadding, minWidth, maxWidth);
	}

	private IEnumerable<INamed> VisibleModels()
	{
		if (models == null)
			yield break;
		foreach (var model in models)
			if (model != null && !IsFiltered(model))
				yield return model;
	}

	private bool IsFiltered(INamed model)
	{
		if (IsNodeFilteredExternalChecher == null)
			return false;
		return IsNodeFilteredExternalChecher.GetInvocationList().Cast<Func<INamed, bool>>().Any(f => f(model));
	}

	private void Awake()
	{
		Holder = GetComponent<Area>();
	}

	private void LateUpdate()
	{
		if (!doesNeedRefresh || !iGUIHelper.IsVisible(Holder))
			return;
		doesNeedRefresh = false;
		Refresh();
	}

	private void Refresh()
	{
		shownModels.Clear();
		shownModels.AddRange(VisibleModels());

		while (views.Count < shownModels.Count)
		{
			var view = itemPrefab.Spawn(Holder.transform);
			// The view's place stands for its model, so a reused view reports the model it shows now.
			var index = views.Count;
			view.clickCallback += () => HandleClick(index);
			views.Add(view);
		}

		for (var i = 0; i < views.Count; i++)
		{
			var view = views[i];
			var shown = i < shownModels.Count;
			view.setEnabled(shown);
			if (!shown)
				continue;

			var model = shownModels[i];
			view.Title = model.Title;
			view.setPositionAndSize(new Rect(0f, i * (itemHeight + spaceBetweenItems), 1f, itemHeight));
			var toggle = view as MultistateButton;
			if (toggle != null)
				toggle.CurrentState = Equals(model, _selectedItem) ? MultistateButton.State.Selected : MultistateButton.State.Normal;
		}

		Holder.refreshRect();
	}

	private void HandleClick(int index)
	{
		if (index >= shownModels.Count)
			return;
		if (OnItemWasClicked != null)
			OnItemWasClicked(shownModels[index]);
	}
}
