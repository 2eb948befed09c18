/// <summary>
/// Declares naming contracts and SearchableItem, which offers ordering, position, highlighting,
/// match testing and group lookup for a list entry.
/// </summary>
public interface IGotName
{
    string nameStr { get; }
}
public interface IGotNameAdvanced : IGotName
{
    string orderString { get; }
    string idString { get; }
}
public interface SearchableItem
{
    float GetYPosition();
    float GetOrder();
    void SelectItem();
    void HighlightItem();
    void RemoveHighlighting();
    bool Contains(string searchString);
    bool IsHided();
    DescriptionGroup GetGroupParent();
}
