/*
 * Checks whether a marker, an attachment comment, or a diff comment with its link matches this
 * object.
 */
using vim;

public interface IAttachId
{
    bool isThisIssue(vim.Marker data);

    bool isThisMsg(vim.Marker.BaseAttachmentComment vimAttachmentFile);

    bool isThisMsg(vim.Marker.DiffComment diffCmnt, vim.Marker.CDELink cdeLink);
}
