using System;

/// <summary>
/// The issue chat's filter: a search text and the message types that are shown
/// (all types and no text mean no filter). Written from its callers: GUIMarkerChat's messages
/// match the flags, MarkerChatFilterStorage loads and saves them.
/// </summary>
public class MarkerChatFilterContext : IMarkerChatFilterContext
{
    [Flags]
    public enum TypeFilterFlags
    {
        None          = 0,
        UserComments  = 1,
        MarkupChanges = 2,
        FieldChanges  = 4,
        Attachments   = 8,
        All           = UserComments | MarkupChanges | FieldChanges | Attachments
    }

    public string SearchString { get; set; } = string.Empty;
    public TypeFilterFlags TypeFlags { get; set; } = TypeFilterFlags.All;

    public bool HasStringFilter => !string.IsNullOrEmpty(SearchString);
    public bool HasTypeFilter => TypeFlags != TypeFilterFlags.All;
    public bool HasAnyFilter => HasStringFilter || HasTypeFilter;
}
