/*
 * Adds no-op PressUp and RightClick to the empty base handler.
 */
using UnityEngine;

public class EmptyAdvancedGestureHandler : EmptyGestureHandler, IAdvancedGestureHandler, IGestureHandler
{
    public virtual void PressUp()
    {
    }

    public virtual bool RightClick(Vector2 mouse)
    {
        return false;
    }
}
