/*
 * Turns raw mouse input into click, double-click, right-click, teleport and hover events through a
 * small state machine of modes. Only the current mode is ticked, and it reports presses, releases,
 * drags and idle time back through events. The handlers here act on those reports: they fire the
 * public events and pick the next mode. Each gesture ends by returning to the hover mode, which
 * waits for the next press. While activeFunc returns false the disabled mode is current, and
 * nothing is ticked.
 */
using System;
using aux;
using UnityEngine;

public class MouseClicks3D
{
	public class DisabledMode : IMode
	{
		public void Close()
		{
		}

		public void Activate()
		{
		}

		public void Tick()
		{
		}

		public void HandleUserMovedCameraWithKeys()
		{
		}
	}

	public interface IMode
	{
		void Close();

		void Activate();

		void Tick();

		void HandleUserMovedCameraWithKeys();
	}

	public event Action<Vector2> OnHoverStart;

	public event Action OnHoverEnd;

	public event Action OnTeleportCursorShow;

	public event Action OnTeleportCursorHide;

	public event Action<Vector2> OnTeleportClick;

	public event Action<Vector2> OnClick;

	public event Action<Vector2> OnSecondClick;

	public event Action<Vector2> OnRightClick;

	private readonly DisabledMode disabledMode;

	private readonly MouseHoverMode mouseHoverMode;

	private readonly MouseDownMode leftMouseDownMode;

	private readonly MouseDownMode rightMouseDownMode;

	private readonly MouseDownSimpleMode ignoreLeftMouseClickMode;

	/// <summary>
	/// In seconds. A second left press within this time of the previous one, with no move in
	/// between, is reported as OnSecondClick.
	/// </summary>
	public const float doubleClickInterval = 0.3f;

	private readonly float hoverDelay = 0.5f;

	/// <summary>
	/// Left stays at the default 0 and right is 1, matching Unity's mouse button indices.
	/// </summary>
	private readonly int leftMouseIndx;

	private readonly int rightMouseIndex = 1;

	/// <summary>
	/// Squared distances in GetMousePosUI units. With 25, a left press may move up to 5 units and
	/// still count as a click; hover and right press allow 2.
	/// </summary>
	private readonly float leftMouseDragThresholdSqr = 25f;

	private readonly float hoverDragThresholdSqr = 4f;

	private readonly float rightMouseDragThresholdSqr = 4f;

	private IMode currentMode;

	private bool lastIsTeleportation;

	private bool isHovering;

	private float lastLeftMouseDownTime;

	/// <summary>
	/// Set by a left press that may begin a double click. It is cleared by moves, drags, right
	/// presses, alt clicks, presses over UI and the second click itself.
	/// </summary>
	private bool waitingForDoubleClick;

	private Func<bool> activeFunc;

	/// <summary>
	/// When this returns true, a left press fires OnClick at once instead of waiting for the
	/// release.
	/// </summary>
	private Func<bool> clickOnMouseDown;

	private bool IsChangingState;

	/// <summary>
	/// Wires each mode's events to the handlers below, which move between modes. It starts in the
	/// disabled mode, so the first Tick where activeFunc is true switches to hover.
	/// </summary>
	public MouseClicks3D(Func<bool> activeFunc, Func<bool> clickOnMouseDown)
	{
		this.activeFunc = activeFunc;
		this.clickOnMouseDown = clickOnMouseDown;
		disabledMode = new DisabledMode();
		mouseHoverMode = new MouseHoverMode(leftMouseIndx, rightMouseIndex, hoverDragThresholdSqr);
		mouseHoverMode.OnLeftMouseDown += MouseHoverMode_OnLeftMouseDown;
		mouseHoverMode.OnRightMouseDown += MouseHoverMode_OnRightMouseDown;
		mouseHoverMode.OnMouseStaticDuration += MouseHoverMode_OnMouseStaticDuration;
		mouseHoverMode.OnMouseMoved += MouseHoverMode_OnMouseMoved;
		leftMouseDownMode = new MouseDownMode(leftMouseIndx, leftMouseDragThresholdSqr);
		leftMouseDownMode.OnMouseUpAfterDrag += LeftMouseDownMode_OnMouseUpAfterDrag;
		leftMouseDownMode.OnMouseUpStatic += LeftMouseDownMode_OnMouseUpStatic;
		ignoreLeftMouseClickMode = new MouseDownSimpleMode(leftMouseIndx);
		ignoreLeftMouseClickMode.OnMouseUp += IgnoreLeftMouseClickMode_OnMouseUp;
		rightMouseDownMode = new MouseDownMode(rightMouseIndex, rightMouseDragThresholdSqr);
		rightMouseDownMode.OnMouseUpAfterDrag += RightMouseDownMode_OnMouseUpAfterDrag;
		rightMouseDownMode.OnMouseUpStatic += RightMouseDownMode_OnMouseUpStatic;
		ChangeCurrentMode(disabledMode);
	}

	public void HandleUserMovedCameraWithKeys()
	{
		currentMode.HandleUserMovedCameraWithKeys();
	}

	public void Tick()
	{
		// wasActive comes from the current mode rather than a stored flag, so any mode other than
		// the disabled one counts as active. On becoming active, the hover mode is entered and
		// ticked in the same frame.
		bool wasActive = currentMode != disabledMode;
		bool isActive = activeFunc();
		if (isActive != wasActive)
		{
			if (isActive)
			{
				ChangeCurrentMode(mouseHoverMode);
			}
			else
			{
				ChangeCurrentMode(disabledMode);
			}
		}
		if (isActive)
		{
			currentMode.Tick();
		}
		// Runs even while inactive, so the teleport cursor is hidden once the disabled mode is
		// current.
		CheckTeleportChange();
	}

	private void CheckTeleportChange()
	{
		// Alt shows the teleport cursor only while hovering or holding the left button, not during
		// a right press or an ignored click.
		bool isTeleportation = AnyAltPressed() && (currentMode == mouseHoverMode || currentMode == leftMouseDownMode);
		if (lastIsTeleportation != isTeleportation)
		{
			lastIsTeleportation = isTeleportation;
			if (isTeleportation)
			{
				this.OnTeleportCursorShow?.Invoke();
			}
			else
			{
				this.OnTeleportCursorHide?.Invoke();
			}
		}
	}

	private void RightMouseDownMode_OnMouseUpAfterDrag(bool userMovedCameraWithKeys)
	{
		ChangeCurrentMode(mouseHoverMode);
	}

	private bool AnyAltPressed()
	{
		return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
	}

	/// <summary>
	/// A release after the camera was moved with keys is not reported as a right click.
	/// </summary>
	private void RightMouseDownMode_OnMouseUpStatic(bool userMovedCameraWithKeys)
	{
		if (!userMovedCameraWithKeys)
		{
			this.OnRightClick?.Invoke(GetMousePosUI());
		}
		ChangeCurrentMode(mouseHoverMode);
	}

	/// <summary>
	/// Alt turns the click into a teleport and cancels any pending double click; a release after
	/// keyboard camera movement fires nothing.
	/// </summary>
	private void LeftMouseDownMode_OnMouseUpStatic(bool userMovedCameraWithKeys)
	{
		if (!userMovedCameraWithKeys)
		{
			if (AnyAltPressed())
			{
				waitingForDoubleClick = false;
				this.OnTeleportClick?.Invoke(GetMousePosUI());
			}
			else
			{
				this.OnClick?.Invoke(GetMousePosUI());
			}
		}
		else
		{
			waitingForDoubleClick = false;
		}
		ChangeCurrentMode(mouseHoverMode);
	}

	private void LeftMouseDownMode_OnMouseUpAfterDrag(bool userMovedCameraWithKeys)
	{
		waitingForDoubleClick = false;
		ChangeCurrentMode(mouseHoverMode);
	}

	private void IgnoreLeftMouseClickMode_OnMouseUp()
	{
		ChangeCurrentMode(mouseHoverMode);
	}

	/// <summary>
	/// Three cases. A press over UI is ignored until its release. A press within
	/// doubleClickInterval of the previous one fires OnSecondClick and ignores its release. Any
	/// other press may start a double click and then either clicks at once or waits in
	/// leftMouseDownMode. Example: presses at 1.00 s and 1.20 s with no move between give 0.20 &lt;
	/// 0.3, so the second one fires OnSecondClick.
	/// </summary>
	private void MouseHoverMode_OnLeftMouseDown()
	{
		if (UIHelper.IsAnyElementFocusedOrHovered)
		{
			waitingForDoubleClick = false;
			ChangeCurrentMode(ignoreLeftMouseClickMode);
		}
		else if (waitingForDoubleClick && Time.time - lastLeftMouseDownTime < doubleClickInterval)
		{
			waitingForDoubleClick = false;
			ChangeCurrentMode(ignoreLeftMouseClickMode);
			this.OnSecondClick?.Invoke(GetMousePosUI());
		}
		else
		{
			waitingForDoubleClick = true;
			if (clickOnMouseDown())
			{
				if (AnyAltPressed())
				{
					waitingForDoubleClick = false;
					this.OnTeleportClick?.Invoke(GetMousePosUI());
				}
				else
				{
					this.OnClick?.Invoke(GetMousePosUI());
				}
				ChangeCurrentMode(mouseHoverMode);
			}
			else
			{
				ChangeCurrentMode(leftMouseDownMode);
			}
		}
		// Recorded on every left press, including ignored ones, so the interval is always measured
		// from the latest press.
		lastLeftMouseDownTime = Time.time;
	}

	private void MouseHoverMode_OnMouseMoved()
	{
		waitingForDoubleClick = false;
		SetHoveringAndFireEventIfChanged(false);
	}

	private void MouseHoverMode_OnMouseStaticDuration(float duration)
	{
		// Hover starts once the pointer has stayed within the hover threshold for more than 0.5 s;
		// the event fires only when the state changes.
		if (duration > hoverDelay)
		{
			SetHoveringAndFireEventIfChanged(true);
		}
	}

	private void MouseHoverMode_OnRightMouseDown()
	{
		waitingForDoubleClick = false;
		ChangeCurrentMode(rightMouseDownMode);
	}

	private void SetHoveringAndFireEventIfChanged(bool value)
	{
		if (isHovering != value)
		{
			isHovering = value;
			if (isHovering)
			{
				this.OnHoverStart?.Invoke(GetMousePosUI());
			}
			else
			{
				this.OnHoverEnd?.Invoke();
			}
		}
	}

	/// <summary>
	/// Closes the old mode, and ends any hover when leaving hover mode, before switching. The flag
	/// is cleared before Activate because activating a mode can tick it and fire events that switch
	/// mode again, for example a release seen in the frame of the press.
	/// </summary>
	private void ChangeCurrentMode(IMode mode)
	{
		if (IsChangingState)
		{
			Debug.LogError("Exception Change MouseClicks3D recursive");
		}
		IsChangingState = true;
		if (currentMode != null)
		{
			currentMode.Close();
			if (currentMode == mouseHoverMode)
			{
				SetHoveringAndFireEventIfChanged(false);
			}
		}
		currentMode = mode;
		IsChangingState = false;
		currentMode.Activate();
	}

	/// <summary>
	/// Mouse position converted by UnityHelpers.AdoptScreenToUI; every threshold here compares
	/// positions taken from this.
	/// </summary>
	public static Vector2 GetMousePosUI()
	{
		return UnityHelpers.AdoptScreenToUI(Input.mousePosition);
	}

	public static bool IsMouseUp(int indx)
	{
		return Input.GetMouseButtonUp(indx);
	}

	public static bool IsMouseDown(int indx)
	{
		return Input.GetMouseButtonDown(indx);
	}

	/// <summary>
	/// Compares squared lengths to avoid a square root. Moving by (3,4) gives 25, which is not
	/// above 25, while (3,5) gives 34 and counts as a drag.
	/// </summary>
	public static bool DetectDrag(Vector2 mouseOriginal, Vector2 mouseCurrent, float sqrDragThreshold)
	{
		return (mouseCurrent - mouseOriginal).sqrMagnitude > sqrDragThreshold;
	}
}
