/*
 * Gesture handler in which every bool-returning gesture callback returns the current value of one
 * boolean property. Drag and FinishDrag do nothing. The members are explicit interface
 * implementations, so they can be reached only through IGestureHandler.
 */
using UnityEngine;

public class BoolGestureBlocker : IGestureHandler
{
    private readonly IGetEventedProperty<bool> consumeProp;

    public BoolGestureBlocker(IGetEventedProperty<bool> consumeProp)
    {
        this.consumeProp = consumeProp;
    }

    /// <summary>
    /// Read on every call, so a change to the property applies to the next gesture without
    /// re-creating the blocker.
    /// </summary>
    private bool ConsumeGestures => consumeProp.Value;

    bool IGestureHandler.BlockMouseDown(Vector2 mouse)
    {
        return ConsumeGestures;
    }

    bool IGestureHandler.Click(Vector2 mouse)
    {
        return ConsumeGestures;
    }

    bool IGestureHandler.DoubleClick(Vector2 mouse)
    {
        return ConsumeGestures;
    }

    void IGestureHandler.Drag(Vector2 mouseFrom, Vector2 delta)
    {
    }

    bool IGestureHandler.DragStart(Vector2 mouseFrom, Vector2 delta)
    {
        return ConsumeGestures;
    }

    void IGestureHandler.FinishDrag()
    {
    }

    bool IGestureHandler.Hover(Vector2 mouse)
    {
        return ConsumeGestures;
    }

    bool IGestureHandler.Press(Vector2 mouse)
    {
        return ConsumeGestures;
    }

    bool IGestureHandler.Wheel(Vector2 center, float value)
    {
        return ConsumeGestures;
    }

    bool IGestureHandler.ZoomGesture(Vector2 center, float value)
    {
        return ConsumeGestures;
    }
}
