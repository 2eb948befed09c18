/*
 * Abstract base for VR controller input. Subclasses supply the button, thumbstick and raycast
 * queries. The base keeps one flag that decides whether the right pad drives navigation or GUI
 * scrolling. The flag starts true, and the two public properties always read as opposites of it.
 */
using UnityEngine;

public abstract class BaseVRControllersInput : MonoBehaviour
{
    public bool UseRightPadForNavigation
    {
        get
        {
            return _useRightPadForNavigation;
        }
    }

    public bool UseRightPadForGuiScroll
    {
        get
        {
            return !_useRightPadForNavigation;
        }
    }

    private void ToggleRightPadUsage(bool forNavigation)
    {
        _useRightPadForNavigation = forNavigation;
    }

    /// <summary>
    /// Stores the inverse of the scroll choice, so passing true makes UseRightPadForGuiScroll true
    /// and UseRightPadForNavigation false.
    /// </summary>
    public void UpdateRightPadFunction(bool useForScroll)
    {
        ToggleRightPadUsage(!useForScroll);
    }

    public abstract bool ClashTogglerDown();
    public abstract bool BothControllersIsActive();
    public abstract bool RightPadBottom_IsDown();
    public abstract bool RightPadBottom_Pressed();
    public abstract bool RightPadTop_IsDown();
    public abstract bool RightPadTop_Pressed();
    public abstract bool RightPadUp();
    public abstract bool RightControllerDpadDownRight();
    public abstract bool RightControllerDpadDownLeft();
    public abstract float GetRightControllerVertical();
    public abstract void ToggleRaycast(bool enabled);

    private bool _useRightPadForNavigation = true;
}
