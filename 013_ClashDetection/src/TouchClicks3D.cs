/*
 * Turns raw touches into click, second-click, long-press and teleport-click events by switching
 * between small modes, one of which is ticked per frame. Tick samples the averaged touch position,
 * lets the current mode react, and then stores whether a touch existed, which gives IsTouchDown
 * its press edge. activeFunc gates everything: false selects the disabled mode, and true starts
 * the no-touch mode, whose presses are routed to the touch-down, ignore or long-press modes; each
 * release handler returns to no-touch.
 */
using System;
using aux;
using UnityEngine;
using vim;
using Vector2 = UnityEngine.Vector2;

public class TouchClicks3D
{
	public interface IMode
	{
		void Close();

		void Tick();
	}

	public class DisabledMode : IMode
	{
		public void Close()
		{
		}

		public void Tick()
		{
		}
	}

	public const float doubleClickInterval = 0.4f;

	private readonly float longPressSeconds = 0.5f;

	private readonly float dragThresholdSqr = 18f * 18f;

	private readonly DisabledMode disabledMode = new DisabledMode();

	private readonly NoTouchMode noTouchMode;

	private readonly TouchDownMode touchDownMode;

	private readonly LongPressingMode longPressingMode;

	private readonly TouchDownSimpleMode ignoreTouchMode;

	private IMode currentMode;

	private float lastTouchDownTime;

	private bool waitingForDoubleClick;

	private Func<bool> activeFunc;

	private bool wasTouchLastFrame;

	private Vector2? currentTouch;

	private bool IsChangingState;

	public event Action<Vector2> OnClick;

	public event Action<Vector2> OnLongPress;

	public event Action<Vector2> OnSecondClick;

	public event Action<Vector2> OnTeleportClick;

	public TouchClicks3D(Func<bool> activeFunc)
	{
		this.activeFunc = activeFunc;
		noTouchMode = new NoTouchMode(IsTouchDown);
		noTouchMode.OnTouchDown += NoTouchMode_OnTouchDown;
		touchDownMode = new TouchDownMode(longPressSeconds, dragThresholdSqr);
		touchDownMode.OnLongPress += TouchDownMode_OnLongPress;
		touchDownMode.OnTouchUpStatic += TouchDownMode_OnTouchUpStatic;
		touchDownMode.OnTouchUpAfterDrag += TouchDownMode_OnTouchUpAfterDrag;
		ignoreTouchMode = new TouchDownSimpleMode();
		ignoreTouchMode.OnTouchUp += IgnoreTouchMode_OnTouchUp;
		longPressingMode = new LongPressingMode();
		longPressingMode.OnTouchUp += LongPressingMode_OnTouchUp;
		ChangeCurrentMode(disabledMode, null);
	}

	private Vector2? IsTouchDown()
	{
		// This is true only on the first frame of a touch, because wasTouchLastFrame is updated
		// after InnerTick runs.
		if (!wasTouchLastFrame && currentTouch.HasValue)
		{
			return currentTouch.Value;
		}
		return null;
	}

	private bool IsTouchUp()
	{
		if (wasTouchLastFrame && !currentTouch.HasValue)
		{
			return true;
		}
		return false;
	}

	public void Tick()
	{
		currentTouch = TouchPosUI();
		InnerTick();
		wasTouchLastFrame = currentTouch.HasValue;
	}

	private void InnerTick()
	{
		// The disabled mode doubles as the inactive marker, so activity is read from the current
		// mode rather than from a separate flag.
		bool wasActive = currentMode != disabledMode;
		bool isActive = activeFunc();
		if (isActive != wasActive)
		{
			if (isActive)
			{
				ChangeCurrentMode(noTouchMode, delegate(NoTouchMode mode)
				{
					mode.Activate();
				});
			}
			else
			{
				ChangeCurrentMode(disabledMode, null);
			}
		}
		if (isActive)
		{
			currentMode.Tick();
		}
	}

	private void NoTouchMode_OnTouchDown(Vector2 posUI)
	{
		// Touches on focused or hovered UI are swallowed until release, and they cancel any
		// pending double click.
		if (UIHelper.IsAnyElementFocusedOrHovered)
		{
			waitingForDoubleClick = false;
			ChangeCurrentMode(ignoreTouchMode, delegate(TouchDownSimpleMode mode)
			{
				mode.Activate();
			});
		}
		else if (waitingForDoubleClick && Time.time - lastTouchDownTime < doubleClickInterval)
		{
			// A second touch-down within 0.4 s of the previous one fires OnSecondClick at press
			// time, after the first touch has already fired OnClick on its release; for example,
			// downs at 1.0 s and 1.3 s.
			waitingForDoubleClick = false;
			ChangeCurrentMode(ignoreTouchMode, delegate(TouchDownSimpleMode mode)
			{
				mode.Activate();
			});
			if (this.OnSecondClick != null)
			{
				this.OnSecondClick(posUI);
			}
		}
		else
		{
			// Any other touch arms the double-click window and lets TouchDownMode decide between a
			// click, a drag and a long press.
			waitingForDoubleClick = true;
			ChangeCurrentMode(touchDownMode, delegate(TouchDownMode mode)
			{
				mode.Activate(posUI);
			});
		}
		// Stamped on every touch-down, including swallowed UI touches and second clicks.
		lastTouchDownTime = Time.time;
	}

	private void IgnoreTouchMode_OnTouchUp()
	{
		ChangeCurrentMode(noTouchMode, delegate(NoTouchMode mode)
		{
			mode.Activate();
		});
	}

	private void TouchDownMode_OnTouchUpStatic(Vector2 posUI)
	{
		// With Alt held, a static release becomes a teleport click instead of a click and cannot
		// start a double click.
		if (AnyAltPressed())
		{
			waitingForDoubleClick = false;
			if (this.OnTeleportClick != null)
			{
				this.OnTeleportClick(posUI);
			}
		}
		else if (this.OnClick != null)
		{
			this.OnClick(posUI);
		}
		ChangeCurrentMode(noTouchMode, delegate(NoTouchMode mode)
		{
			mode.Activate();
		});
	}

	private void TouchDownMode_OnTouchUpAfterDrag()
	{
		waitingForDoubleClick = false;
		ChangeCurrentMode(noTouchMode, delegate(NoTouchMode mode)
		{
			mode.Activate();
		});
	}

	private void TouchDownMode_OnLongPress(Vector2 posUI)
	{
		waitingForDoubleClick = false;
		if (this.OnLongPress != null)
		{
			this.OnLongPress(posUI);
		}
		ChangeCurrentMode(longPressingMode, delegate(LongPressingMode mode)
		{
			mode.Activate();
		});
	}

	private void LongPressingMode_OnTouchUp()
	{
		ChangeCurrentMode(noTouchMode, delegate(NoTouchMode mode)
		{
			mode.Activate();
		});
	}

	private bool AnyAltPressed()
	{
		return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
	}

	private void ChangeCurrentMode<T>(T mode, Action<T> ModeActivator) where T : IMode
	{
		// Only a Close that itself changes the mode triggers this log. The flag is cleared before
		// the activator runs, so an activator such as TouchDownMode.Activate, which ticks at once
		// and may raise a release event, can switch modes again without logging.
		if (IsChangingState)
		{
			Debug.LogError("Exception Change TouchClicks3D recursive");
		}
		IsChangingState = true;
		if (currentMode != null)
		{
			currentMode.Close();
		}
		currentMode = mode;
		IsChangingState = false;
		if (ModeActivator != null)
		{
			ModeActivator(mode);
		}
	}

	public static Vector2? TouchPosUI()
	{
		if (TouchPos.HasValue)
		{
			return UnityHelpers.AdoptScreenToUI(TouchPos.Value);
		}
		return null;
	}

	private static Vector2? TouchPos
	{
		get
		{
			Vector2? result = null;
			// Several touches are averaged, so fingers at (100, 200) and (300, 400) give (200,
			// 300); when TouchablePlatform is false the result is always null.
			if (TouchInput.TouchablePlatform && Input.touches.Length > 0)
			{
				result = Vector2.zero;
				for (int i = 0; i < Input.touches.Length; i++)
				{
					result += Input.touches[i].position;
				}
				result /= (float)Input.touches.Length;
			}
			return result;
		}
	}
}
