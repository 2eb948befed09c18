/*
 * Works as a sortable column header: toggle clicks are raised again as OnClick, SetState sets the
 * toggle, and SetCaption stores a localization key and relocalizes the label now and on each
 * language change.
 */
using iGUI;
using System;
using UnityEngine;
using Daltalia.Localization;

public class IssueSortingHeader : MonoBehaviour {

	[SerializeField]
	public iGUIElement container;

	[SerializeField]
	ui.common.ToggleButton toggle;

	[SerializeField]
	ui.common.Element labelElem;

	public event Action OnClick;

	string locKey;

	LocalizationImpl localizer { get { return LocalizationImpl.Instance; } }

	void Awake() {
		toggle.clickCallback += HandleClick;
	}

	public void SetCaption(string locKey) {
		this.locKey = locKey;
		HandleOnLanguageWasChanged();
		localizer.OnLanguageWasChanged += HandleOnLanguageWasChanged;
	}

	public void SetState(bool selected) {
		toggle.CurrentState = selected ? 1 : 0;
	}

	public bool IsOn() {
		return toggle.IsOn;
	}

	void HandleClick() {
		if (OnClick != null)
			OnClick();
	}

	void HandleOnLanguageWasChanged() {
		labelElem.label.text = localizer.Localize(locKey);
	}
}
