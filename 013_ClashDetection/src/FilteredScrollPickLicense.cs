/*
 * Runs a dropdown that lists licenses sorted by name, narrows them with a text search, and lets
 * the user pick one. Refresh rebuilds the models from a license list, re-applies the current
 * selection by id and marks the list builder dirty. Select updates both button labels and the auth
 * warnings, and raises OnSelectedChanged only when the selection actually changes. Either button
 * toggles visibility. Hiding the list clears the filter input, and a click outside the list and
 * the toggle button hides it. Whether the toggle button can be pressed depends on an explicit
 * disable flag and on whether the list is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static vim.UserInfo;
using UnityEngine.UI;

public sealed class FilteredScrollPickLicense : FilteredScroll<PickLicenseListBuilder, PickLicenseModel, PickLicenseView>		
{
	[SerializeField] private ui5.TextButton5 toggleBtn;
	[SerializeField] private ui5.TextButton5 expandedButton;

	[SerializeField] private Text expandedAuthWarningMessage;
	[SerializeField] private Text authWarningMessage;
	
	[SerializeField] private GameObject container;

	private Canvas valuesGroupElement;

	public PickLicenseModel selected { get; set; }
	public Action<PickLicenseModel> OnSelectedChanged;
	public Action<bool> OnVisiblityChanged;

	private bool _forceDisabled = false;
	private bool _noSelectionChoise = true;

	void Start()
	{
		// When the container has a Canvas, visibility is switched through canvas.enabled, so the
		// GameObject itself is kept active.
		valuesGroupElement = container.GetComponent<Canvas>();
		if (valuesGroupElement != null)
		{
			container.SetActive(true);
		}
	}
	
	public override void Init()
	{
		toggleBtn.onClick.AddListener(ToggleVisible);
		expandedButton.onClick.AddListener(ToggleVisible);

		var req = new LicenseItemSearchRequest(filterInput);
		ConnectRequest(req);

		base.Init();

		CheckInteractable();		
	}

	public bool IsVisible
	{
		get
		{
			if (valuesGroupElement != null)
			{
				return UIHelper.IsVisible(valuesGroupElement);
			}

			return UIHelper.IsVisible(container.transform);
		}
		set
		{
			// Returning early on an unchanged value keeps OnVisiblityChanged from firing twice and
			// the filter from being cleared again.
			if (IsVisible == value) 
				return;
			
			if (valuesGroupElement != null)
			{
				valuesGroupElement.enabled = value;
			}
			else
			{
				container.SetActive(value);
			}

			IsActive = value;
			OnVisiblityChanged?.Invoke(value);
			
			if ( ! value)
			{
				// Closing clears the filter input, so the list opens unfiltered the next time.
				filterInput.Clear();
			}
		}
	}

	/// <summary>
	/// The dropdown has explicitly disabled status,
	/// e.g. permissions to change or no server projects in Viewer Mode
	/// </summary>
	private bool forceDisabled
	{
		get => _forceDisabled;
		set
		{
			_forceDisabled = value;
			// Every change to either flag is pushed straight to the toggle button.
			CheckInteractable();
		}
	}

	/// <summary>
	/// The dropdown is implicitly disabled in case there this is nothing else to select
	/// </summary>
	private bool noSelectionChoise
	{
		get => _noSelectionChoise;
		set
		{
			_noSelectionChoise = value;
			CheckInteractable();
		}
	}

	private void CheckInteractable()
	{
		toggleBtn.button.interactable = Interactable;
	}
	
	public bool Interactable
	{
		// The setter only touches forceDisabled, so setting Interactable to true still leaves the
		// button disabled while the list is empty.
		get => ! forceDisabled && ! noSelectionChoise;
		set => forceDisabled = !value;
	}

	public void Clear()
	{
		Refresh(new List<License>());
	}

	public void Refresh(IList<License> licList)
	{
		// Old models are released before the list is cleared and rebuilt.
		items.ForEach(it => it.Release());
		items.Clear();
		
		for (var index = 0; index < licList.Count; index++)
		{
			var newitem = new PickLicenseModel(licList[index]);
			newitem.Click += () => HandleLicenceClick(newitem);
			// The filtered flag is the inverse of the filter result, so a model that passes the
			// current search stays shown.
			newitem.isFiltered = !filter.PassFilter(newitem);
			items.Add(newitem);
		}

		// Models are sorted by license name with string.CompareTo; for example "Beta" and "Alpha"
		// end up as Alpha, Beta.
		Comparison<PickLicenseModel> comparison = (x, y) => x.license.name.CompareTo(y.license.name);
		items.Sort(comparison);

		if (selected != null)
		{
			// Not silent: if the selected id is missing from the new list, Find yields null, the
			// selection is cleared and listeners get null.
			Select(selected.license, false);
		}
		
		listBuilder.SetDirty();
		
		// An empty list makes the dropdown implicitly non-interactable.
		noSelectionChoise = items.Count == 0;
	}

	public void Select(License lic, bool silent = false)
	{
		// If no model has a matching id, newSelected is null and the selection is cleared.
		var newSelected = items.Find(m => m.license.id == lic.id);
		Select(newSelected, silent);
	}

	private void Select(PickLicenseModel licmodel, bool silent)
	{
		// -1 stands for no previous selection in the id comparison below.
		var prevId = -1;
		if (selected != null)
		{
			prevId = selected.license.id;
			selected.ToggleSelected(false);
		}

		selected = licmodel;
		selected?.ToggleSelected(true);
		toggleBtn.text = selected != null ? selected.license.name : string.Empty;
		expandedButton.text = selected != null ? selected.license.name : string.Empty;
		// `is false` holds only when a license is selected and its auth is invalid, so a null
		// selection hides both warnings.
		expandedAuthWarningMessage.gameObject.SetActive(selected?.license.isValidAuth is false);
		authWarningMessage.gameObject.SetActive(selected?.license.isValidAuth is false);
		if ( ! silent)
		{
			// The event fires when the selection becomes null, even if it was already null, or
			// when the id differs; picking the same license again stays quiet.
			if (selected == null || selected.license.id != prevId)
			{
				OnSelectedChanged?.Invoke(selected);
			}
		}
	}

	private void ToggleVisible()
	{
		IsVisible = ! IsVisible;
	}

	private void HandleLicenceClick(PickLicenseModel model)
	{
		Select(model.license, false);
		IsVisible = false;
	}

	private bool IsExternalClick
	{
		get
		{
			// Because && binds tighter than ||, this returns false when neither the left nor the
			// right button went down this frame, or whenever the middle button did.
			if ( ! Input.GetMouseButtonDown(0) && ! Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2))
			{
				return false;
			}
		
			// Clicks inside the open list or on the toggle button are not external; the button
			// handles its own toggle.
			if (RectTransformUtility.RectangleContainsScreenPoint(container.transform as RectTransform, Input.mousePosition))
			{
				return false;
			}

			if (RectTransformUtility.RectangleContainsScreenPoint(toggleBtn.transform as RectTransform, Input.mousePosition))
			{
				return false;
			}

			return true;
		}
	}

	private void LateUpdate()
	{
		// The outside-click check only runs while both the toggle button and the list are visible.
		if (!UIHelper.IsVisible(toggleBtn.button) || ! IsVisible)
		{
			return;
		}

		if (IsExternalClick)
		{
			IsVisible = false;
		}
	}

	#region Private classes

	private class LicenseItemSearchRequest : SearchRequest5<PickLicenseModel>
	{
		public override bool MatchFilter(PickLicenseModel item)
		{
			// An empty search matches every license; otherwise the name must match wildcardRegex.
			if (StringRequest == String.Empty)
			{
				return true;
			}
			if (wildcardRegex.IsMatch(item.license.name))
			{
				return true;
			}
			return false;
		}

		public LicenseItemSearchRequest(SimpleFilterViewImpl5 view, int orderId = 0)
			: base(view, orderId)
		{
		}
	}

	#endregion
	
}
