/*
 * Reports a sheet as vector when it is PDF, DWF or CDE-connected; null gives false.
 */
using static ralveto.Project;

public static class SheetExtension
{
    public static bool IsVector(this Sheet sheet)
        => sheet != null && (sheet.BodyType == Sheet.BodyTypeEnum.PDF || sheet.BodyType == Sheet.BodyTypeEnum.DWF || SheetsHelper.IsConnectedToCDE(sheet));
}
