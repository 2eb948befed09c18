/*
 * List row that acts as its own drawable. It reports a serialized height and always counts as an
 * existing view, so Create and Release do nothing. A click flips the button and then raises
 * OnClick, so listeners read the new IsOn. SetOn and SetOff go straight to the button and do not
 * invoke OnClick themselves.
 */
using System;
using ui;
using ui.common;
using ui6;
using UnityEngine;

public class SortingOptionsUnreadToggle : BaseViewIGUI, IClickable, IDrawableCustomHeight
{
	[SerializeField] private float _height;

	[SerializeField] private Element titleLabel;
	[SerializeField] private ToggleButton toggleButton;

	public event Action OnClick;

	public float height => _height;
	public bool IsOn => toggleButton.IsOn;

	public bool IsViewExist => true;
	public bool isFiltered { get; set; }

	private void Awake()
	{
		toggleButton.clickCallback += () => {
			toggleButton.Toggle();
			OnClick?.Invoke();
		};
	}

	public void SetCaption(string capt) => titleLabel.Title = capt;

	public void SetOn() => toggleButton.On();

	public void SetOff() => toggleButton.Off();

	public void Create(Transform parent) { }
	public void Release() { }
}
