// New in the build: written from its callers (the sorting and user pickers' rows, GUIMarkerEditBool's yes/no,
// MarkerSortingFilter) and its subclasses ToggleStrokeButtonSelectable and TagToggleSelectable.
using System;
using ui.common;
using ui6;
using UnityEngine;

/// <summary>
/// A pooled iGUI list row: a toggle button with a title. A click is only reported; the owner
/// decides the state and sets it with Toggle.
/// </summary>
public class ToggleStrokeButton : BaseViewIGUI, IClickable
{
    [SerializeField] protected ToggleButton toggle;
    [SerializeField] private float _height;

    public event Action OnClick;

    /// <summary>
    /// The row's height in a list.
    /// </summary>
    public float height => _height;

    protected virtual void Awake()
    {
        toggle.clickCallback += () => OnClick?.Invoke();
    }

    public void Toggle(bool isOn)
    {
        toggle.CurrentState = isOn ? ToggleButton.CheckedState.Checked : ToggleButton.CheckedState.Unchecked;
    }

    public bool IsOn()
    {
        return toggle.IsOn;
    }

    /// <summary>
    /// Shows text, cut and ended with "..." when it is wider than maxWidth.
    /// </summary>
    public void SetText(string text, float maxWidth = float.MaxValue)
    {
        var content = new GUIContent();
        var count = string.IsNullOrEmpty(text) || toggle.Style == null
            ? 0
            : TextShortener.EstimateVisibleSignsCount(content, text, maxWidth, "...", toggle.Style);
        toggle.Title = string.IsNullOrEmpty(text) || count >= text.Length ? text : text.Substring(0, count) + "...";
    }
}

/// <summary>
/// A row that can also be selected (by keys or a passive selection): the stroke around it shows the
/// selection, the button the toggle state.
/// </summary>
public class ToggleStrokeButtonSelectable : ToggleStrokeButton
{
    [SerializeField] protected iGUI.iGUIElement selectionStroke;

    public virtual void Refresh(string text, bool isSelected, bool isToggled)
    {
        SetText(text);
        Toggle(isToggled);
        if (selectionStroke != null)
            selectionStroke.setEnabled(isSelected);
    }
}
