/*
 * A toggle row view. Refresh sets the label and shows the state as 1 or 0, and clicks on the
 * toggle are forwarded as OnClick for a listener to handle.
 */
using System;
using iGUI;
using ui.common;
using UnityEngine;
using ui.text;
using ui6;

public class iGUIToggleView : BaseViewIGUI, IClickable
{
	[SerializeField]
	private ToggleButton toggle;

	[SerializeField]
	public float height;

	public event Action OnClick;

	private void Awake()
	{
		toggle.clickCallback += AreaClicked;
	}

	public void Refresh(string name, bool state)
	{
		toggle.Title = name;
		toggle.CurrentState = state ? 1 : 0;
	}

	private void AreaClicked()
	{
		if (OnClick != null)
			OnClick();
	}
}
