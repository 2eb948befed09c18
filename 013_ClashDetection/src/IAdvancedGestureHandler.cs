/*
 * Adds handling for releasing a press and for a right-click at a mouse position to
 * IGestureHandler.
 */
using UnityEngine;

public interface IAdvancedGestureHandler : IGestureHandler
{
    void PressUp();
    bool RightClick(Vector2 mouse);
}
