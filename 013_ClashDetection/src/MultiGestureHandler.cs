/*
 * Combines several gesture handlers into one. Each gesture is offered to the handlers from the
 * last in the list to the first, stopping at the first that returns true, and null entries are
 * skipped. A drag is routed as a unit: the handler that accepted DragStart receives the following
 * Drag and FinishDrag calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MultiGestureHandler : IGestureHandler
{
	/// <summary>
	/// Set only by an accepted DragStart and never cleared here; while it is null, Drag and
	/// FinishDrag do nothing.
	/// </summary>
	private IGestureHandler lastDragHandler;

	private List<IGestureHandler> handlers = new List<IGestureHandler>();

	/// <summary>
	/// Both constructors copy the given collection, so later changes to the caller's list do not
	/// change the handler order.
	/// </summary>
	public MultiGestureHandler(List<IGestureHandler> handlers)
	{
		this.handlers = new List<IGestureHandler>(handlers);
	}

	public MultiGestureHandler(params IGestureHandler[] handlers)
	{
		this.handlers = new List<IGestureHandler>(handlers);
	}

	/// <summary>
	/// Returns the index of the handler that consumed the gesture, or -1 when none does; with
	/// handlers [a, b], b is asked first.
	/// </summary>
	private int ConsumeGesture(Func<IGestureHandler, bool> gesture)
	{
		for (int num = handlers.Count - 1; num >= 0; num--)
		{
			IGestureHandler iGestureHandler = handlers[num];
			if (iGestureHandler != null && gesture(iGestureHandler))
			{
				return num;
			}
		}
		return -1;
	}

	bool IGestureHandler.BlockMouseDown(Vector2 mouse)
	{
		return ConsumeGesture((IGestureHandler h) => h.BlockMouseDown(mouse)) >= 0;
	}

	bool IGestureHandler.Click(Vector2 mouse)
	{
		return ConsumeGesture((IGestureHandler h) => h.Click(mouse)) >= 0;
	}

	bool IGestureHandler.DoubleClick(Vector2 mouse)
	{
		return ConsumeGesture((IGestureHandler h) => h.DoubleClick(mouse)) >= 0;
	}

	bool IGestureHandler.Press(Vector2 mouse)
	{
		return ConsumeGesture((IGestureHandler h) => h.Press(mouse)) >= 0;
	}

	bool IGestureHandler.Hover(Vector2 mouse)
	{
		return ConsumeGesture((IGestureHandler h) => h.Hover(mouse)) >= 0;
	}

	bool IGestureHandler.DragStart(Vector2 mouseFrom, Vector2 delta)
	{
		int handlerIndex = ConsumeGesture((IGestureHandler h) => h.DragStart(mouseFrom, delta));
		if (handlerIndex >= 0)
		{
			lastDragHandler = handlers[handlerIndex];
			return true;
		}
		return false;
	}

	void IGestureHandler.Drag(Vector2 mouseFrom, Vector2 delta)
	{
		lastDragHandler?.Drag(mouseFrom, delta);
	}

	void IGestureHandler.FinishDrag()
	{
		lastDragHandler?.FinishDrag();
	}

	bool IGestureHandler.Wheel(Vector2 center, float value)
	{
		return ConsumeGesture((IGestureHandler h) => h.Wheel(center, value)) >= 0;
	}

	bool IGestureHandler.ZoomGesture(Vector2 center, float value)
	{
		return ConsumeGesture((IGestureHandler h) => h.ZoomGesture(center, value)) >= 0;
	}
}
