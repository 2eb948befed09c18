/*
 * Swallows input that lands on UI rectangles chosen by a caller-supplied callback. Every gesture
 * entry point runs the same test, so any point over an active blocker reports the input as
 * consumed. Hover also resets the cursor to the default in that case. Init installs the callback
 * and SetActive enables the check. Both return the handler, so the two calls can be chained.
 */
using System.Collections.Generic;
using UnityEngine;

public class DynamicGesturesHandler5 : IGestureHandler
{
    public delegate void BlockersGetter(List<RectTransform> list);

    private BlockersGetter blockersGetter;

    /// <summary>
    /// Reused buffer, refilled by the callback on each test.
    /// </summary>
    private List<RectTransform> blockers = new List<RectTransform>();

    private bool isActive;

    public DynamicGesturesHandler5 Init(BlockersGetter blockersGetter)
    {
        this.blockersGetter = blockersGetter;
        return this;
    }

    public DynamicGesturesHandler5 SetActive(bool isActive)
    {
        this.isActive = isActive;
        return this;
    }

    private bool IsConsumed(Vector2 mouse)
    {
        // When the handler is inactive or has no callback, nothing is ever consumed.
        if (!isActive || blockersGetter == null)
        {
            return false;
        }
        // Cleared first because the callback appends to the list it is given.
        blockers.Clear();
        blockersGetter(blockers);
        mouse = aux.UnityHelpers.AdoptUIToScreen(mouse);
        foreach (RectTransform blocker in blockers)
        {
            // Blockers that are inactive in the hierarchy are ignored, even if the callback still
            // lists them.
            if (blocker.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(blocker, mouse))
            {
                return true;
            }
        }
        return false;
    }

    public bool ZoomGesture(Vector2 center, float value)
    {
        return Wheel(center, value);
    }

    public bool Wheel(Vector2 center, float value)
    {
        return IsConsumed(center);
    }

    public bool BlockMouseDown(Vector2 mouse)
    {
        return IsConsumed(mouse);
    }

    public bool Click(Vector2 mouse)
    {
        return IsConsumed(mouse);
    }

    public bool DoubleClick(Vector2 mouse)
    {
        return IsConsumed(mouse);
    }

    public bool Press(Vector2 mouse)
    {
        return IsConsumed(mouse);
    }

    public bool Hover(Vector2 mouse)
    {
        if (IsConsumed(mouse))
        {
            CursorManager.SetCursor(CursorManager.CURSOR.eNONE);
            return true;
        }
        return false;
    }

    public bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return IsConsumed(mouseFrom);
    }

    /// <summary>
    /// Drag and FinishDrag do nothing, because this handler only claims input and has no drag
    /// state.
    /// </summary>
    public void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public void FinishDrag()
    {
    }
}
