/// <summary>
/// Minimal data needed to sort search sets: a folder flag and a name.
/// </summary>
public interface ISearchSetSortingData
{
    bool IsFolder { get; }
    string Name { get; }
}
