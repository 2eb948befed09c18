/*
 * Turns Unity mouse and touch input into gesture calls: wheel, zoom, press, click, double-click,
 * drag, hover and right-click. Each call is offered to the handlers from last to first and stops
 * at the first one that returns true. Update runs one left-button cycle per press: BlockMouseDown
 * and Press on button down, then DragStart and Drag while the button is held, then Click or
 * DoubleClick and cleanup on release. The handler that accepted a press or drag start is kept, so
 * later Drag, FinishDrag and PressUp calls go only to it. SetActive(false) and Clear reset this
 * state and end any open drag and press.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GestureSystem : MonoBehaviour
{
	private struct Touch2Value
	{
		public Touch touch;

		public float value;

		public Touch2Value(Touch touch, float value)
		{
			this.touch = touch;
			this.value = value;
		}
	}

	private float firstClickTime;

	private bool mouseIsDown;

	private bool waitingForDoubleClick;

	private bool waitingForDoubleClickUp;

	private bool drag;

	private IGestureHandler handlerDrag;

	private IGestureHandler handlerPress;

	private IGestureHandler blockerHandler;

	private int lastTouchCount;

	private List<IGestureHandler> handlers = new List<IGestureHandler>();

	private List<IAdvancedGestureHandler> advancedHandlers = new List<IAdvancedGestureHandler>();

	private Vector2 lastMouseDownPos = Vector2.zero;

	private Vector2 lastMousePos = Vector2.zero;

	private const float fistClickOfDoubleClickInterval = 0.15f;

	public const float doubleClickInterval = 0.35f;

	private const float sqrDragThreshold = 25f;

	/// <summary>
	/// Touch input gets a looser double-click radius than the mouse: 324 is 18 squared, while 25 is
	/// 5 squared.
	/// </summary>
	private float doubleClickThresholdSqr
	{
		get
		{
			if (Input.touchCount != 0)
			{
				return 324f;
			}
			return 25f;
		}
	}

	public bool IsActive { get; private set; }

	public void SetActive(bool active, bool takeZoomSheetsHandlerControl = true)
	{
		IsActive = active;
		// On touchable platforms, activating the system registers it with the shared zoom gesture
		// and deactivating withdraws it. Passing takeZoomSheetsHandlerControl false leaves that
		// registration as it is.
		if (takeZoomSheetsHandlerControl && TouchInput.TouchablePlatform)
		{
			ZoomSheetsHandler zoomGesture = aux.Singleton<Initializer>.Instance.zoomGesture;
			if (zoomGesture != null)
			{
				if (IsActive)
				{
					zoomGesture.PutGestureSystem(this);
				}
				else
				{
					zoomGesture.WithdrawGestureSystem(this);
				}
			}
		}
		if (!active)
		{
			ResetToDefaultState();
		}
	}

	public void Clear()
	{
		ResetToDefaultState();
		handlers.Clear();
	}

	/// <summary>
	/// The list is copied, so later changes to newHandlers do not reach this system. Members that
	/// implement IAdvancedGestureHandler are also cached for RightClick and PressUp. The last entry
	/// gets the first chance at every gesture.
	/// </summary>
	public void Refresh(List<IGestureHandler> newHandlers)
	{
		Clear();
		handlers = new List<IGestureHandler>(newHandlers);
		advancedHandlers = new List<IAdvancedGestureHandler>();
		foreach (IGestureHandler handler in handlers)
		{
			IAdvancedGestureHandler advancedGestureHandler = handler as IAdvancedGestureHandler;
			if (advancedGestureHandler != null)
			{
				advancedHandlers.Add(advancedGestureHandler);
			}
		}
	}

	public void ZoomTablet(float delta, Vector2 center)
	{
		if (!IsActive || handlers.Count == 0)
		{
			return;
		}
		// Clearing both wait flags drops a pending first click, so a pinch is not followed by a
		// delayed Click.
		waitingForDoubleClick = false;
		waitingForDoubleClickUp = false;
		ConsumeGesture(delegate(IGestureHandler h)
		{
			return h.ZoomGesture(center, delta);
		});
	}

	private void ResetToDefaultState()
	{
		mouseIsDown = false;
		waitingForDoubleClick = false;
		waitingForDoubleClickUp = false;
		FinishDrag();
		FinishPress();
	}

	private void FinishDrag()
	{
		// Only the handler that accepted DragStart receives FinishDrag.
		if (drag && handlerDrag != null)
		{
			handlerDrag.FinishDrag();
		}
		drag = false;
	}

	/// <summary>
	/// Only advanced handlers get PressUp; handlerPress is then cleared, so PressUp is sent once
	/// per press.
	/// </summary>
	private void FinishPress()
	{
		if (handlerPress != null)
		{
			(handlerPress as IAdvancedGestureHandler)?.PressUp();
			handlerPress = null;
		}
		drag = false;
	}

	private void Update()
	{
		if (!IsActive || handlers.Count == 0 || !Application.isFocused || InputHelper.IsMouseOutsideWindow)
		{
			return;
		}
		Vector2 vector = Input.mousePosition;
		// With touches, the average of all touch points stands in for the pointer; for example,
		// touches at (0,0) and (100,50) give (50,25).
		if (TouchInput.TouchablePlatform && Input.touches.Length != 0)
		{
			vector = Vector2.zero;
			for (int i = 0; i < Input.touches.Length; i++)
			{
				vector += Input.touches[i].position;
			}
			vector /= (float)Input.touches.Length;
		}
		vector = aux.UnityHelpers.AdoptScreenToUI(vector);
		float mouseScroll = Input.GetAxis("Mouse ScrollWheel");
		// When the scroll axis reads zero, the code falls back to mouseScrollDelta scaled by 0.1.
		if (Mathf.Approximately(mouseScroll, 0f))
		{
			mouseScroll = Input.mouseScrollDelta.y * 0.1f;
		}
		if (!Mathf.Approximately(mouseScroll, 0f))
		{
			ConsumeGesture((IGestureHandler h) => h.Wheel(vector, mouseScroll));
		}
		// A pending first click is delivered as a plain Click once 0.35 s have passed since its
		// down, or once the pointer moves outside the double-click radius of the down position.
		if (waitingForDoubleClick && (!(Time.time - firstClickTime < doubleClickInterval) || !((vector - lastMouseDownPos).sqrMagnitude < doubleClickThresholdSqr)))
		{
			waitingForDoubleClick = false;
			ConsumeGesture(delegate(IGestureHandler h)
			{
				return h.Click(lastMouseDownPos);
			});
		}
		if (Input.GetMouseButtonDown(0))
		{
			lastMouseDownPos = vector;
			mouseIsDown = true;
			// When a handler blocks the mouse-down, Press is skipped, and so is the immediate
			// Click on release.
			blockerHandler = ConsumeGesture(delegate(IGestureHandler h)
			{
				return h.BlockMouseDown(lastMouseDownPos);
			});
			// A second down inside the double-click window defers the decision to its release,
			// which may produce a DoubleClick.
			if (waitingForDoubleClick)
			{
				waitingForDoubleClick = false;
				waitingForDoubleClickUp = true;
			}
			else if (blockerHandler == null)
			{
				firstClickTime = Time.time;
				handlerPress = ConsumeGesture((IGestureHandler h) => h.Press(vector));
			}
		}
		if (Input.GetMouseButtonUp(1))
		{
			ConsumeAdvancedGesture(delegate(IAdvancedGestureHandler h)
			{
				return h.RightClick(vector);
			});
		}
		if (!mouseIsDown && Input.mousePresent)
		{
			ConsumeGesture((IGestureHandler h) => h.Hover(vector));
		}
		// When the finger count changes between frames, dragging pauses for that frame. This keeps
		// the jump in the averaged touch position from being sent as drag movement.
		bool sameTouchCount = lastTouchCount == Input.touchCount;
		if (mouseIsDown && Input.GetMouseButton(0) && sameTouchCount)
		{
			bool a = drag;
			// A drag starts once the pointer is more than 5 units from the down position. With a
			// mouse, lastMousePos is set back to the down point, so the first offset covers the
			// whole movement so far.
			if (!drag && (vector - lastMouseDownPos).sqrMagnitude > sqrDragThreshold)
			{
				drag = true;
				if (Input.touchCount == 0)
				{
					lastMousePos = lastMouseDownPos;
				}
				handlerDrag = null;
			}
			if (drag)
			{
				Vector2 offset = vector - lastMousePos;
				if (!a)
				{
					// If no handler accepts DragStart, handlerDrag stays null and the rest of the
					// drag is delivered to nobody.
					handlerDrag = ConsumeGesture((IGestureHandler h) => h.DragStart(lastMousePos, offset));
				}
				else if (handlerDrag != null)
				{
					handlerDrag.Drag(lastMousePos, offset);
				}
			}
		}
		if (mouseIsDown && Input.GetMouseButtonUp(0))
		{
			if (waitingForDoubleClickUp)
			{
				waitingForDoubleClickUp = false;
				// The second click counts as a DoubleClick only if there was no drag and the
				// release comes within 0.35 s of the first click's down.
				if (!drag && Time.time - firstClickTime < doubleClickInterval)
				{
					ConsumeGesture((IGestureHandler h) => h.DoubleClick(vector));
				}
			}
			else if (!waitingForDoubleClick && !drag)
			{
				// A release within 0.15 s of the down starts waiting for a second click, so the
				// Click is delayed until the window expires or a double-click replaces it. A
				// slower release clicks at once, unless a blocker took the down.
				if (Time.time - firstClickTime < fistClickOfDoubleClickInterval)
				{
					waitingForDoubleClick = true;
				}
				else if (blockerHandler == null)
				{
					ConsumeGesture(delegate(IGestureHandler h)
					{
						return h.Click(lastMouseDownPos);
					});
				}
			}
			mouseIsDown = false;
			FinishDrag();
			FinishPress();
		}
		// These values are stored after all checks, so the next frame compares against this
		// frame's touch count and position.
		lastTouchCount = Input.touchCount;
		lastMousePos = vector;
	}

	/// <summary>
	/// Returns the handler that accepted the gesture, or null when none did. Null entries are
	/// skipped.
	/// </summary>
	private IGestureHandler ConsumeGesture(Func<IGestureHandler, bool> gesture)
	{
		for (int num = handlers.Count - 1; num >= 0; num--)
		{
			IGestureHandler gestureHandler = handlers[num];
			if (gestureHandler != null && gesture(gestureHandler))
			{
				return gestureHandler;
			}
		}
		return null;
	}

	private IAdvancedGestureHandler ConsumeAdvancedGesture(Func<IAdvancedGestureHandler, bool> gesture)
	{
		for (int num = advancedHandlers.Count - 1; num >= 0; num--)
		{
			IAdvancedGestureHandler advancedGestureHandler = advancedHandlers[num];
			if (advancedGestureHandler != null && gesture(advancedGestureHandler))
			{
				return advancedGestureHandler;
			}
		}
		return null;
	}
}
