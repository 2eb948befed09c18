using UnityEngine;

/// <summary>
/// Where a dropdown opens relative to its button, and the area it must stay in.
/// </summary>
public static class DropdownHelper
{
    public enum PositioningSide
    {
        BOTTOM_LEFT,
        BOTTOM_RIGHT,
        TOP_LEFT,
        TOP_RIGHT,
    }

    public static bool IsBottom(PositioningSide side)
    {
        return side == PositioningSide.BOTTOM_LEFT || side == PositioningSide.BOTTOM_RIGHT;
    }

    /// <summary>
    /// In VR the pointer is a controller ray, not the mouse.
    /// </summary>
    public static bool VRActive => VRManager.SteamVRActive || VRManager.OculusVRActive;

    /// <summary>
    /// The screen area dropdowns may use, in screen pixels.
    /// </summary>
    public static Rect GetScreenSafeArea()
    {
        return new Rect(0, 0, Screen.width, Screen.height);
    }
}

/// <summary>
/// Places a dropdown next to the button that opens it: below or above (the preferred side when
/// the dropdown fits there, else the side with more room), left edges aligned unless the dropdown
/// would leave the area on the right, where right edges are aligned. The area is the constraint
/// rectangle, or the screen when there is none. Works on world corners (screen pixels for
/// overlay canvases) and returns the side chosen.
/// </summary>
public static class DropdownOpener
{
    public static DropdownHelper.PositioningSide UpdatePositionBySquareButton(RectTransform dropdown, RectTransform button, RectTransform constraint = null)
    {
        return Place(dropdown, Bounds(button), constraint, true);
    }

    public static DropdownHelper.PositioningSide UpdatePositionBySquareButtonPreferTop(RectTransform dropdown, RectTransform button, RectTransform constraint = null)
    {
        return Place(dropdown, Bounds(button), constraint, false);
    }

    public static DropdownHelper.PositioningSide UpdatePositionByRectButtonPreferBottom(RectTransform dropdown, RectTransform button, RectTransform constraint = null)
    {
        return Place(dropdown, Bounds(button), constraint, true);
    }

    public static DropdownHelper.PositioningSide UpdatePositionByRectButtonPreferTop(RectTransform dropdown, RectTransform button, RectTransform constraint = null)
    {
        return Place(dropdown, Bounds(button), constraint, false);
    }

    /// <summary>
    /// A context menu opened from a button: below it when it fits, within the constraint.
    /// </summary>
    public static DropdownHelper.PositioningSide UpdatePositionByContextmenuButton(RectTransform dropdown, RectTransform constraint, RectTransform button)
    {
        return Place(dropdown, Bounds(button), constraint, true);
    }

    /// <summary>
    /// The room above and below the button, within the constraint (or the screen).
    /// </summary>
    public static void EvalFreeVerticalSpaceAtButton(RectTransform button, RectTransform constraint, out float freeSpaceForTop, out float freeSpaceForBottom)
    {
        var area = constraint != null ? Bounds(constraint) : DropdownHelper.GetScreenSafeArea();
        var bounds = Bounds(button);
        freeSpaceForTop = Mathf.Max(0f, area.yMax - bounds.yMax);
        freeSpaceForBottom = Mathf.Max(0f, bounds.yMin - area.yMin);
    }

    /// <summary>
    /// Opens at the mouse pointer, as a context menu does.
    /// </summary>
    public static DropdownHelper.PositioningSide UpdatePositionByMouse(RectTransform dropdown, RectTransform constraint = null)
    {
        var mouse = Input.mousePosition;
        return Place(dropdown, new Rect(mouse.x, mouse.y, 0, 0), constraint, true);
    }

    static Rect Bounds(RectTransform rt)
    {
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        return Rect.MinMaxRect(corners[0].x, corners[0].y, corners[2].x, corners[2].y);
    }

    static DropdownHelper.PositioningSide Place(RectTransform dropdown, Rect button, RectTransform constraint, bool preferBottom)
    {
        var area = constraint != null ? Bounds(constraint) : DropdownHelper.GetScreenSafeArea();
        var current = Bounds(dropdown);
        float width = current.width;
        float height = current.height;

        float roomBelow = button.yMin - area.yMin;
        float roomAbove = area.yMax - button.yMax;
        bool bottom = preferBottom
            ? (height <= roomBelow || roomBelow >= roomAbove)
            : !(height <= roomAbove || roomAbove >= roomBelow);

        bool left = button.xMin + width <= area.xMax;
        float x = left ? button.xMin : button.xMax - width;
        x = Mathf.Max(x, area.xMin);
        float y = bottom ? button.yMin - height : button.yMax;

        // Moves the dropdown by the offset of its bottom-left corner, whatever its pivot.
        dropdown.position += new Vector3(x - current.xMin, y - current.yMin, 0f);

        if (bottom)
        {
            return left ? DropdownHelper.PositioningSide.BOTTOM_LEFT : DropdownHelper.PositioningSide.BOTTOM_RIGHT;
        }
        return left ? DropdownHelper.PositioningSide.TOP_LEFT : DropdownHelper.PositioningSide.TOP_RIGHT;
    }
}
