/// <summary>
/// The stamp manager's view as the export mode uses it: the select panel and its apply and cancel
/// buttons (ManageStampsUI implements it).
/// </summary>
public interface IManageStampExportUI : IManageStampSelectUI
{
}
