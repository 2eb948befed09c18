/*
 * Gesture handler in which every query returns false and every action does nothing, so subclasses
 * override only what they need. Unlike EditSheetPortMode, ZoomGesture here does not forward to
 * Wheel. Overriding Wheel therefore leaves zoom unhandled.
 */
using UnityEngine;

public class EmptyGestureHandler : IGestureHandler
{
    public virtual bool BlockMouseDown(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Click(Vector2 mouse)
    {
        return false;
    }

    public virtual bool DoubleClick(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Press(Vector2 mouse)
    {
        return false;
    }

    public virtual bool Hover(Vector2 mouse)
    {
        return false;
    }

    public virtual bool DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return false;
    }

    public virtual void Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    public virtual void FinishDrag()
    {
    }

    public virtual bool Wheel(Vector2 center, float value)
    {
        return false;
    }

    public virtual bool ZoomGesture(Vector2 center, float value)
    {
        return false;
    }
}
