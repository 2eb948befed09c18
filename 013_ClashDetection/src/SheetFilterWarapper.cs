/*
 * Wraps a Sheet for name-based filtering. It uses the UUID as the id, and the full document name,
 * computed once in the constructor, as both display and sort string.
 */
using aux;
using static ralveto.Project;

public class SheetFilterWarapper : IGotNameAdvanced
{
    public Sheet sheet { get; private set; }

    private readonly string cache;

    public string nameStr
    {
        get { return cache; }
    }

    public string orderString
    {
        get { return cache; }
    }

    public string idString { get; private set; }

    public static string GetId(Sheet data)
    {
        return data.UUID;
    }

    public SheetFilterWarapper(Sheet sheet)
    {
        idString = GetId(sheet);
        cache = DocumentHelper.GetFullName(sheet);
        this.sheet = sheet;
    }
}
