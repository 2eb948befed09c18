/*
 * Sets the mouse cursor to a hand, a holding hand or the default, based on the mouse buttons and
 * on whether any UI element is focused or hovered. The component starts disabled: Enable turns on
 * per-frame polling, and Disable resets the cursor to the default before turning polling off. A
 * state change only sets a flag, and Repaint calls CursorManager only when that flag is set, so
 * the cursor is set once per change rather than every frame.
 */
using iGUI;
using UnityEngine;

public sealed class CursorArea : MonoBehaviour
{
	private enum CursorStateEnum
	{
		None = -1,
		Default,
		Over,
		Pressed
	}

	[SerializeField]
	public iGUIElement area;

	/// <summary>
	/// None is the starting value, so whatever state is first determined counts as a change.
	/// </summary>
	private CursorArea.CursorStateEnum _cursotState = CursorArea.CursorStateEnum.None;

	private bool doesNeedRefresh;

	private CursorArea.CursorStateEnum CursotState
	{
		get
		{
			return this._cursotState;
		}
		set
		{
			if (this._cursotState == value)
			{
				return;
			}
			this._cursotState = value;
			this.FireRefreshRequest();
		}
	}

	private void Awake()
	{
		base.enabled = false;
	}

	private void Update()
	{
		this.CursotState = this.DetermineCursorState();
		this.Repaint();
	}

	private CursorArea.CursorStateEnum DetermineCursorState()
	{
		bool notOverUI = !UIHelper.IsAnyElementFocusedOrHovered;
		// Once Pressed, the state stays Pressed while a button is held even if the pointer moves
		// over UI, so a drag keeps the hold cursor.
		if ((Input.GetMouseButton(0) || Input.GetMouseButton(1)) && (notOverUI || this.CursotState == CursorArea.CursorStateEnum.Pressed))
		{
			return CursorArea.CursorStateEnum.Pressed;
		}
		if (notOverUI)
		{
			return CursorArea.CursorStateEnum.Over;
		}
		return CursorArea.CursorStateEnum.Default;
	}

	private void FireRefreshRequest()
	{
		this.doesNeedRefresh = true;
	}

	private void Repaint()
	{
		if (!this.doesNeedRefresh)
		{
			return;
		}
		this.doesNeedRefresh = false;
		switch (this.CursotState)
		{
		case CursorArea.CursorStateEnum.Over:
			CursorManager.SetCursor(CursorManager.CURSOR.eHAND);
			break;
		case CursorArea.CursorStateEnum.Pressed:
			CursorManager.SetCursor(CursorManager.CURSOR.eHAND_HOLD);
			break;
		default:
			CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
			break;
		}
	}

	public void Enable()
	{
		base.enabled = true;
		this.FireRefreshRequest();
	}

	public void Disable()
	{
		// Default is painted immediately, because Update stops running once the component is
		// disabled.
		this.CursotState = CursorArea.CursorStateEnum.Default;
		this.Repaint();
		base.enabled = false;
	}
}
