/*
 * One day cell of a calendar. It wraps a toggle button whose title, order and on/off state callers
 * set, plus a stroke element that is shown for today. Button clicks are raised again as
 * clickCallback.
 */
using ui.common;
using UnityEngine;
using System;

public class CalendarDigit : MonoBehaviour, IDatePickerColorSchemeConsumer {
	[SerializeField] private ToggleButton button;
	[SerializeField] private Element stroke;
	[SerializeField] private ToggleStyleController btnStyleController;
	[SerializeField] private StyleController strokeStyleController;
	public bool isWeekend;

	public event Action clickCallback;

	void Awake()
	{
		button.clickCallback += HandleClickCallback;
	}

	public void ApplyColorScheme(DatePickerColorScheme scheme)
	{
		// Weekend cells take the weekend sets for the button. Highlight colors are the same for
		// every cell, and the stroke always uses the normal sets.
		var backColorSet = isWeekend ? scheme.weekendBackColors : scheme.weekdayBackColors;
		var textColorSet = isWeekend ? scheme.weekendTextColors : scheme.weekdayTextColors;
		this.btnStyleController.UpdateColors(backColorSet, textColorSet, scheme.highlightBackColors, scheme.highlightTextColors);
		this.strokeStyleController.UpdateColors(scheme.normalBackColors, scheme.normalTextColors);
	}

	public bool Visible
	{
		// Write-only. It switches the button component's enabled flag, not the GameObject.
		set { this.button.enabled = value; }
	}

	public void SetTitle(string text) {
		button.Title = text;
	}

	public void SetNum(int i) {
		button.Title = i.ToString();
	}

	public void SetOrder(int i) {
		button.order = i;
	}

	public void SetViewState(bool today, bool selected) {
		if (selected) {
			button.On();
		} else {
			button.Off();
		}
		stroke.enabled = today;
	}

	void HandleClickCallback()
	{
		clickCallback?.Invoke();
	}
}
