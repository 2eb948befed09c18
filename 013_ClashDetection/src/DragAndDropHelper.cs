/*
 * Runs a press-hold-drag state machine that owns no input of its own: the owner reports presses,
 * releases and drag attempts and calls Tick each frame. OnPress arms a timer and stores the press
 * position in WaitForTimer. Once the timer expires, Tick either asks the start handler to begin a
 * drag right away (tablet) or moves to WaitForStartDrag so the next OnDragStart can try. OnPressUp
 * calls the drop handler only if a drag really began, then resets to Default.
 */
using System;
using UnityEngine;

public class DragAndDropHelper
{
	public enum StateEnum
	{
		Default,
		WaitForTimer,
		WaitForStartDrag,
		Dragging
	}

	private float canStartDragAt;

	private Func<Vector2, bool> dragStartHandler;

	private Vector2 pressPosition;

	private Action dropHandler;

	public StateEnum State { get; private set; }

	public bool CanStartDrag => State == StateEnum.WaitForStartDrag;

	private bool IsTabletVersion => GlobalObservers.Is_Tablet.Value;

	/// <summary>
	/// Hold delay in seconds: 0.3 on tablet, 0 otherwise, so on desktop the first Tick after a
	/// press already passes the timer check.
	/// </summary>
	private float timerDuration
	{
		get
		{
			if (!IsTabletVersion)
			{
				return 0f;
			}
			return 0.3f;
		}
	}

	public event Action<StateEnum> OnChangeState;

	public DragAndDropHelper(Func<Vector2, bool> dragStartHandler, Action dropHandler)
	{
		this.dragStartHandler = dragStartHandler;
		this.dropHandler = dropHandler;
	}

	public void OnPress(Vector2 pos, bool canStartDragInstantly = false)
	{
		ChangeState(StateEnum.WaitForTimer);
		if (canStartDragInstantly)
		{
			canStartDragAt = UnityEngine.Time.time;
		}
		else
		{
			canStartDragAt = UnityEngine.Time.time + timerDuration;
		}
		pressPosition = pos;
	}

	public void OnPressUp()
	{
		if (State == StateEnum.Dragging)
		{
			dropHandler?.Invoke();
		}
		ChangeState(StateEnum.Default);
	}

	/// <summary>
	/// A drag attempt while still in WaitForTimer, meaning the press was not held long enough,
	/// cancels the gesture back to Default and returns false.
	/// </summary>
	public bool OnDragStart(Vector2 mouse)
	{
		if (State == StateEnum.WaitForStartDrag)
		{
			return TryStartDragAndUpdateState(mouse);
		}
		if (State == StateEnum.Dragging)
		{
			return true;
		}
		ChangeState(StateEnum.Default);
		return false;
	}

	public void Tick()
	{
		if (State == StateEnum.WaitForTimer && canStartDragAt <= UnityEngine.Time.time)
		{
			if (IsTabletVersion)
			{
				TryStartDragAndUpdateState(pressPosition);
			}
			else
			{
				ChangeState(StateEnum.WaitForStartDrag);
			}
		}
	}

	/// <summary>
	/// The handler is given the stored press position, not the argument; a null handler or a false
	/// result drops back to Default.
	/// </summary>
	private bool TryStartDragAndUpdateState(Vector2 mouse)
	{
		if (dragStartHandler?.Invoke(pressPosition) == true)
		{
			ChangeState(StateEnum.Dragging);
			return true;
		}
		ChangeState(StateEnum.Default);
		return false;
	}

	/// <summary>
	/// OnChangeState fires only on a real transition, so repeated resets to Default raise no extra
	/// events.
	/// </summary>
	private void ChangeState(StateEnum state)
	{
		if (State != state)
		{
			State = state;
			this.OnChangeState?.Invoke(state);
		}
	}
}
