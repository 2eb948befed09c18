/// <summary>
/// Read-only pairing of a caption with the category it was created with.
/// </summary>
public class BasePropertyData : IHasCaption
{
    public CategoryData Category { get; }

    public string Caption { get; }

    public BasePropertyData(string caption, CategoryData category)
    {
        Caption = caption;
        Category = category;
    }
}
