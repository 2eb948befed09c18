// New in the build: written from its callers (GUIMarkerChat places the chat below it and hands it to
// MarkerChatFilterService through its FilterConnection) and from the filter it edits (MarkerChatFilterContext).
using System;
using iGUI;
using ui.common;
using ui.text;
using UnityEngine;
using TypeFlags = MarkerChatFilterContext.TypeFilterFlags;

/// <summary>
/// The issue chat's filter bar: a search text and, on an expandable row, one toggle per message type. It
/// shows the filter it is given and reports what the user changes.
/// </summary>
public class GUIMarkerChatFilters : MonoBehaviour
{
    [SerializeField] public iGUIContainer container;
    [SerializeField] OnelineField searchField;
    [SerializeField] ToggleButton expandButton;
    [SerializeField] iGUIElement typesRow;
    [SerializeField] ToggleButton userCommentsToggle;
    [SerializeField] ToggleButton markupChangesToggle;
    [SerializeField] ToggleButton fieldChangesToggle;
    [SerializeField] ToggleButton attachmentsToggle;

    /// <summary>
    /// The bar grew or shrank (the types row was shown or hidden).
    /// </summary>
    public event Action OnHeightChanged;
    public event Action<string> OnSearchStringChanged;
    public event Action<TypeFlags> OnTypeFlagsChanged;

    void Awake()
    {
        searchField.valueChangeCallback += control => OnSearchStringChanged?.Invoke(control.Value);
        expandButton.clickCallback += HandleExpandClick;
        foreach (var toggle in new[] { userCommentsToggle, markupChangesToggle, fieldChangesToggle, attachmentsToggle })
        {
            var t = toggle;
            t.clickCallback += () =>
            {
                t.Toggle();
                OnTypeFlagsChanged?.Invoke(GetTypeFlags());
            };
        }
    }

    public void Refresh(IMarkerChatFilterContext context)
    {
        searchField.ValueSilent = context.SearchString;
        SetToggle(userCommentsToggle, context.TypeFlags, TypeFlags.UserComments);
        SetToggle(markupChangesToggle, context.TypeFlags, TypeFlags.MarkupChanges);
        SetToggle(fieldChangesToggle, context.TypeFlags, TypeFlags.FieldChanges);
        SetToggle(attachmentsToggle, context.TypeFlags, TypeFlags.Attachments);
    }

    static void SetToggle(ToggleButton toggle, TypeFlags flags, TypeFlags flag)
    {
        if ((flags & flag) != 0)
            toggle.On();
        else
            toggle.Off();
    }

    TypeFlags GetTypeFlags()
    {
        var flags = TypeFlags.None;
        if (userCommentsToggle.IsOn) flags |= TypeFlags.UserComments;
        if (markupChangesToggle.IsOn) flags |= TypeFlags.MarkupChanges;
        if (fieldChangesToggle.IsOn) flags |= TypeFlags.FieldChanges;
        if (attachmentsToggle.IsOn) flags |= TypeFlags.Attachments;
        return flags;
    }

    void HandleExpandClick()
    {
        expandButton.Toggle();
        typesRow.setEnabled(expandButton.IsOn);
        container.refreshRect();
        OnHeightChanged?.Invoke();
    }
}
