/// <summary>
/// Immutable name and value pair for one tooltip row; Ellipsis is an unnamed row that shows only
/// "...".
/// </summary>
public struct Property
{
    public readonly string name;
    public readonly string value;

    public Property(string name, string value)
    {
        this.name = name;
        this.value = value;
    }

    public static readonly Property Ellipsis = new Property(string.Empty, "...");
}
