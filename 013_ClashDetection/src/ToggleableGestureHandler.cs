/*
 * Wraps another gesture handler behind an IsActive switch: while inactive, the boolean callbacks
 * return false, reporting the gesture as unhandled, and Drag and FinishDrag are dropped. IsActive
 * starts false, so nothing passes through until it is set.
 */
using UnityEngine;
using UnityEngine.UI;

public class ToggleableGestureHandler : IAdvancedGestureHandler, IGestureHandler
{
	private IAdvancedGestureHandler internalHandler;

	public bool IsActive
	{
		get;
		set;
	}

	public ToggleableGestureHandler(IAdvancedGestureHandler internalHandler)
	{
		this.internalHandler = internalHandler;
	}

	public bool BlockMouseDown(Vector2 mouse)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.BlockMouseDown(mouse);
	}

	public bool Click(Vector2 mouse)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.Click(mouse);
	}

	public bool DoubleClick(Vector2 mouse)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.DoubleClick(mouse);
	}

	public void Drag(Vector2 mouseFrom, Vector2 delta)
	{
		if (IsActive)
		{
			internalHandler.Drag(mouseFrom, delta);
		}
	}

	/// <summary>
	/// A drag refused here while inactive also drops its later Drag calls, unless IsActive turns
	/// true mid-drag; in that case they reach the inner handler without its DragStart.
	/// </summary>
	public bool DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.DragStart(mouseFrom, delta);
	}

	public void FinishDrag()
	{
		if (IsActive)
		{
			internalHandler.FinishDrag();
		}
	}

	public bool Hover(Vector2 mouse)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.Hover(mouse);
	}

	public bool Press(Vector2 mouse)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.Press(mouse);
	}

	/// <summary>
	/// PressUp and RightClick are forwarded whatever IsActive holds, so the inner handler still
	/// receives releases and right clicks while inactive.
	/// </summary>
	public void PressUp()
	{
		internalHandler.PressUp();
	}

	public bool RightClick(Vector2 mouse)
	{
		return internalHandler.RightClick(mouse);
	}

	public bool Wheel(Vector2 center, float value)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.Wheel(center, value);
	}

	public bool ZoomGesture(Vector2 center, float value)
	{
		if (!IsActive)
		{
			return false;
		}
		return internalHandler.ZoomGesture(center, value);
	}
}
