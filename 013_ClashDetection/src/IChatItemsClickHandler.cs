/*
 * Click handlers for chat items: markup comments, attachments, and diff comments with their link.
 */
using vim;

internal interface IChatItemsClickHandler
{
    void HandleClick(vim.Marker.MarkupsComment markupCmnt);

    void HandleClick(vim.Marker.AttachmentComment data);

    void HandleClick(vim.Marker.DiffComment diff, vim.Marker.CDELink link);
}
