/*
 * Two-state toggle that shows exactly one of two views according to a stored flag. A click on
 * either clicker only raises clickCallback with the toggle itself. The state changes only through
 * SetState or Toggle, so listeners decide whether to flip it. Text and tooltip are copied to both
 * clickers.
 */
using iGUI;
using System;
using ui.common;
using UnityEngine;

public class ComplexToggle : MonoBehaviour
{
	public iGUIElement container;

	[SerializeField]
	private Element clickerOn;

	[SerializeField]
	private Element clickerOff;

	[SerializeField]
	private iGUIElement viewOn;

	[SerializeField]
	private iGUIElement viewOff;

	[SerializeField]
	private bool _state;

	public bool On
	{
		get
		{
			return this._state;
		}
	}

	public event Action<ComplexToggle> clickCallback;

	private void Awake()
	{
		this.clickerOn.clickCallback += new Action(this.OnClick);
		// When one Element serves as both clickers, subscribing it once keeps a single click from
		// raising the callback twice.
		if (this.clickerOn != this.clickerOff)
		{
			this.clickerOff.clickCallback += new Action(this.OnClick);
		}
	}

	private void OnClick()
	{
		if (this.clickCallback != null)
		{
			this.clickCallback(this);
		}
	}

	/// <summary>
	/// Runs in the editor when inspector values change, so the views match the serialized state.
	/// </summary>
	private void OnValidate()
	{
		if (this._state)
		{
			this.viewOff.setEnabled(false);
			this.viewOn.setEnabled(true);
		}
		else
		{
			this.viewOn.setEnabled(false);
			this.viewOff.setEnabled(true);
		}
	}

	public void SetState(bool on)
	{
		// Returning early when the state is unchanged skips redundant view switching.
		if (this._state == on)
		{
			return;
		}
		this._state = on;
		if (on)
		{
			this.viewOff.setEnabled(false);
			this.viewOn.setEnabled(true);
		}
		else
		{
			this.viewOn.setEnabled(false);
			this.viewOff.setEnabled(true);
		}
	}

	public void SetText(string text)
	{
		this.clickerOn.Title = text;
		this.clickerOff.Title = text;
	}

	public void SetTooltip(string tooltip)
	{
		this.clickerOn.Tooltip = tooltip;
		this.clickerOff.Tooltip = tooltip;
	}

	public void Toggle()
	{
		this.SetState(!this._state);
	}

	public void ToggleVisible(bool enabled)
	{
		// Falls back to the iGUIElement on the same GameObject and caches it; if there is none,
		// the call does nothing.
		if (this.container == null)
		{
			this.container = base.gameObject.GetComponent<iGUIElement>();
		}
		if (this.container != null)
		{
			this.container.setEnabled(enabled);
		}
	}
}
