using vim;

internal interface IChatItemsClickHandler
{
    void HandleClick(Marker.MarkupsComment markupCmnt);

    void HandleClick(Marker.AttachmentComment data);

    void HandleClick(Marker.DiffComment diff, Marker.CDELink link);
}
