/// <summary>
/// What a string filter request orders its matches by (written from its callers, the appearance set
/// pickers, which pass it as the request's orderBy).
/// </summary>
public enum StringFilteringTarget5
{
    AppearanceSetName,
}
