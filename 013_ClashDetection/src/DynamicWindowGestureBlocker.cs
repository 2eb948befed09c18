/*
 * Forwards every gesture call to a handler chosen lazily. Until the supplied predicate returns
 * true, calls go to an EmptyGestureHandler. On the first call where the predicate is true, the
 * getter's result is stored and used from then on. While nothing is stored, the predicate is
 * called again on every gesture call.
 */
using input2;
using UnityEngine;
using ui6.windows;
using ui6.windows.tree;
using System;

public class DynamicWindowGestureBlocker : IGestureHandler {

    private IGestureHandler notEmptyHandler;
    private EmptyGestureHandler emptyGestureHandler = new EmptyGestureHandler();
    private Func<bool> CanGetGestureBlocker;
    private Func<IGestureHandler> GetGestureBlocker;
    public DynamicWindowGestureBlocker(System.Func<bool> canGetBlocker, System.Func<IGestureHandler> blockerGetter) {
        this.CanGetGestureBlocker = canGetBlocker;
        this.GetGestureBlocker = blockerGetter;
    }
    /// <summary>
    /// The blocker is resolved on each access rather than in the constructor, so it can become
    /// available later. Once a non-null blocker is stored, the predicate is no longer consulted.
    /// </summary>
    private IGestureHandler currentHandler {
        get {
            if(notEmptyHandler == null && CanGetGestureBlocker.Invoke()) {
                notEmptyHandler = GetGestureBlocker.Invoke();
                // The empty handler is dropped as soon as the getter has been called, whatever it
                // returned.
                emptyGestureHandler = null; // del empty handler for sure
            }
            if(notEmptyHandler == null)
            return emptyGestureHandler;
            return notEmptyHandler;
        }
    }

    public bool BlockMouseDown(Vector2 mouse) {
		return currentHandler.BlockMouseDown(mouse);
	}

	public bool Click(Vector2 mouse) {
		return currentHandler.Click(mouse);
	}

	public bool DoubleClick(Vector2 mouse) {
        return currentHandler.DoubleClick(mouse);
    }

	public void Drag(Vector2 mouseFrom, Vector2 delta) {
        currentHandler.Drag(mouseFrom, delta);
    }

	public bool DragStart(Vector2 mouseFrom, Vector2 delta) {
        return currentHandler.DragStart(mouseFrom, delta);
    }

	public void FinishDrag() {
        currentHandler.FinishDrag();
    }

	public bool Hover(Vector2 mouse) {
        return currentHandler.Hover(mouse);
    }

	public bool Press(Vector2 mouse) {
        return currentHandler.Press(mouse);
    }

	public bool Wheel(Vector2 center, float value) {
        return currentHandler.Wheel(center, value);
    }

	public bool ZoomGesture(Vector2 center, float value) {
        return currentHandler.ZoomGesture(center, value);
    }
}
