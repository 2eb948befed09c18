// New in the build: written from its callers (the yes/no editor, the sorting options, the user pickers and
// their presenters, which hand it to ToggleablePresenter as its view).
using System;
using ui.common;
using ui6;
using UnityEngine;

/// <summary>
/// A list row that is one toggle button with a caption. A click only raises OnClick; the state changes
/// through Toggle, which the presenter or the editor calls.
/// </summary>
public class ToggleStrokeButton : BaseViewIGUI, IClickable
{
    [SerializeField] protected ToggleButton toggle;
    [SerializeField] public float height;

    public event Action OnClick;

    protected virtual void Awake()
    {
        toggle.clickCallback += HandleClick;
    }

    void HandleClick()
    {
        OnClick?.Invoke();
    }

    public void Toggle(bool state)
    {
        toggle.CurrentState = state ? 1 : 0;
    }

    public bool IsOn()
    {
        return toggle.IsOn;
    }

    /// <summary>
    /// The caption, the button as wide as the text but at most maxWidth (a longer text is clipped).
    /// </summary>
    public void SetText(string text, float maxWidth)
    {
        toggle.Title = text;
        toggle.setWidth(Mathf.Min(toggle.EstimateWidth(toggle.LocalazedText), maxWidth));
    }
}
