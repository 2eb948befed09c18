using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;


/// <summary>
/// Class to combine multiple gesture handlers without any conflict between them.
/// Handlers describe mouse gestures from MOST IMPORTANT to MOST GLOBAL (like canvas, that gets all gestures in the last order).
/// NOTE that all handlers should work with ONLY global-space gestures, like mouse position and dragging.
/// Do NOT use da Input class to get something like "Input.GetKeyUp(KeyCode.Mouse1)" because this handler will not work.
/// The special handlers like this should be called separatly from IGestureHandler's interface.
/// </summary>
public class AdvancedMultiGestureHandler : IAdvancedGestureHandler, IGestureHandler
{
    private List<IGestureHandler> handlers = new List<IGestureHandler>();
    private List<IAdvancedGestureHandler> advancedHandlers = new List<IAdvancedGestureHandler>();
    private IGestureHandler lastDragHandler;
    private IGestureHandler lastPressHandler;


    /// <summary>
    /// Register different gesture handlers by sorted priority (first):
    /// 
    /// 1) TOP, highest priority: all active by component modals, like Dropdowns (lists)
    /// 2) high priority: RightPanel, LeftPanel
    /// 3) medium-high priority: Toolbar, Road Coloring
    /// 4) medium-low priority: Canvas
    /// 5) LOW priority: Map (like GoogleMap or Cesium)
    /// 
    /// All handlers are passive by default, so you need to call the next handler if current doesn't need to block the gesture.
    /// </summary>
    public AdvancedMultiGestureHandler(params IGestureHandler[] handlers)
    {
        // A copy is taken, so later changes to the caller's array do not affect dispatch order.
        this.handlers = new List<IGestureHandler>(handlers);
        foreach (var handler in handlers)
        {
            // Keeps a second list of the advanced handlers, in the same relative order, for
            // RightClick.
            var advancedHandler = handler as IAdvancedGestureHandler;
            if (advancedHandler != null)
            {
                advancedHandlers.Add(advancedHandler);
            }
        }
    }
    public AdvancedMultiGestureHandler(List<IGestureHandler> handlers)
    {
        this.handlers = new List<IGestureHandler>(handlers);
        foreach (var handler in handlers)
        {
            var advancedHandler = handler as IAdvancedGestureHandler;
            if (advancedHandler != null)
            {
                advancedHandlers.Add(advancedHandler);
            }
        }
    }

    /// <summary>
    /// Walks handlers from the last registered to the first and stops at the first one that returns
    /// true. The returned index is into the handlers list, or -1 when no handler took the gesture.
    /// </summary>
    private int ConsumeGesture(Func<IGestureHandler, bool> gesture)
    {
        // Reverse order means the handler registered last is asked first, so handlers later in the
        // constructor list take priority.
        for (var i = handlers.Count - 1; i >= 0; --i)
        {
            var handler = handlers[i];
            // Null entries are skipped, so a null slot in the list is allowed and never consumes a
            // gesture.
            bool haveActiveHandler = handler != null;
            if (haveActiveHandler && gesture(handler))
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Same reverse walk as ConsumeGesture, but the returned index is into advancedHandlers, not
    /// handlers.
    /// </summary>
    private int ConsumeAdvancedGesture(Func<IAdvancedGestureHandler, bool> gesture)
    {
        for (var i = advancedHandlers.Count - 1; i >= 0; --i)
        {
            var handler = advancedHandlers[i];
            bool haveActiveHandler = handler != null;
            if (haveActiveHandler && gesture(handler))
            {
                return i;
            }
        }
        return -1;
    }

    bool IGestureHandler.BlockMouseDown(Vector2 mouse)
    {
        return ConsumeGesture((h) => h.BlockMouseDown(mouse)) >= 0;
    }

    bool IGestureHandler.Click(Vector2 mouse)
    {
        return ConsumeGesture((h) => h.Click(mouse)) >= 0;
    }

    bool IGestureHandler.DoubleClick(Vector2 mouse)
    {
        return ConsumeGesture((h) => h.DoubleClick(mouse)) >= 0;
    }

    bool IGestureHandler.Press(Vector2 mouse)
    {
        // Remembers which handler took the press so that PressUp reaches only that handler.
        var handlerIndex = ConsumeGesture((h) => h.Press(mouse));
        bool gestureIsConsumed = handlerIndex >= 0;
        if (gestureIsConsumed)
        {
            // Stays set after a press that no handler consumes, so a later PressUp still goes to
            // the previous owner.
            lastPressHandler = handlers[handlerIndex];
        }
        return gestureIsConsumed;
    }

    bool IGestureHandler.Hover(Vector2 mouse)
    {
        return ConsumeGesture((h) => h.Hover(mouse)) >= 0;
    }

    bool IGestureHandler.DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        // The handler that accepts DragStart owns the whole drag; Drag and FinishDrag are sent
        // only to it.
        var handlerIndex = ConsumeGesture((h) => h.DragStart(mouseFrom, delta));
        bool gestureIsConsumed = handlerIndex >= 0;
        if (gestureIsConsumed)
        {
            lastDragHandler = handlers[handlerIndex];
        }
        return gestureIsConsumed;
    }

    void IGestureHandler.Drag(Vector2 mouseFrom, Vector2 delta)
    {
        // With no drag owner, Drag and FinishDrag do nothing. lastDragHandler is never cleared, so
        // these calls keep reaching the previous owner.
        if (lastDragHandler != null)
        {
            lastDragHandler.Drag(mouseFrom, delta);
        }
    }

    void IGestureHandler.FinishDrag()
    {
        if (lastDragHandler != null)
        {
            lastDragHandler.FinishDrag();
        }
    }

    bool IGestureHandler.Wheel(Vector2 center, float value)
    {
        return ConsumeGesture((h) => h.Wheel(center, value)) >= 0;
    }

    bool IGestureHandler.ZoomGesture(Vector2 center, float value)
    {
        return ConsumeGesture((h) => h.ZoomGesture(center, value)) >= 0;
    }

    /// <summary>
    /// PressUp goes only to the handler that consumed the last Press, and only if that handler also
    /// implements IAdvancedGestureHandler.
    /// </summary>
    public void PressUp()
    {
        if (lastPressHandler != null)
        {
            var advancedHandler = lastPressHandler as IAdvancedGestureHandler;
            if (advancedHandler != null)
            {
                advancedHandler.PressUp();
            }
        }
    }

    /// <summary>
    /// Only handlers that implement IAdvancedGestureHandler are asked about a right click, in the
    /// same reverse order.
    /// </summary>
    public bool RightClick(Vector2 mouse)
    {
        return ConsumeAdvancedGesture((h) => h.RightClick(mouse)) >= 0;
    }
}
