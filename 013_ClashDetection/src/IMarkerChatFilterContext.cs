/// <summary>
/// Read-only view of the marker chat filters: the search text, the type flags, and which of them
/// are set.
/// </summary>
public interface IMarkerChatFilterContext
{
    bool HasAnyFilter { get; }
    bool HasStringFilter { get; }
    bool HasTypeFilter { get; }
    string SearchString { get; }
    MarkerChatFilterContext.TypeFilterFlags TypeFlags { get; }
}
