using static ralveto.Project;

public static class SheetExtension
{
    /// <summary>
    /// Null sheets are not vector; CDE-connected sheets always count as vector.
    /// </summary>
    public static bool IsVector(this Sheet sheet)
        => sheet != null && (sheet.BodyType == Sheet.BodyTypeEnum.Vector || sheet.BodyType == Sheet.BodyTypeEnum.Semi || SheetsHelper.IsConnectedToCDE(sheet));
}
