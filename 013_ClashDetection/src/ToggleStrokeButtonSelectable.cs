// New in the build: written from its callers (the group lists' string items, the watcher and user pickers,
// TagToggleSelectable), which show a toggle that the arrow keys can also select.
using iGUI;
using UnityEngine;

/// <summary>
/// A ToggleStrokeButton with a highlight for the passive (keyboard) selection.
/// </summary>
public class ToggleStrokeButtonSelectable : ToggleStrokeButton
{
    [SerializeField] iGUIElement selectedHighlight;

    public virtual void Refresh(string text, bool isSelected, bool isToggled)
    {
        toggle.Title = text;
        Toggle(isToggled);
        selectedHighlight.setEnabled(isSelected);
    }
}
