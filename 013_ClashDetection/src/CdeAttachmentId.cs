/*
 * Identifies an attachment reached through a CDE link on a diff comment. It matches a marker by
 * issue GUID and never matches a plain attachment comment. It matches a diff comment only when the
 * diff GUID matches and the stored link equals the given one.
 */
using System;
using vim;
using ralveto;

public struct CdeAttachmentId : IAttachId
{
    private Guid issueGuid;
    private Guid diffGuid;
    private vim.Marker.CDELink cdeLink;

    public CdeAttachmentId(Guid issueGuid, Guid diffGuid, vim.Marker.CDELink cdeLink)
    {
        this.issueGuid = issueGuid;
        this.diffGuid = diffGuid;
        this.cdeLink = cdeLink;
    }

    bool IAttachId.isThisIssue(vim.Marker data)
    {
        if (data == null)
        {
            return false;
        }
        return data.GUID == issueGuid;
    }

    bool IAttachId.isThisMsg(vim.Marker.BaseAttachmentComment vimAttachmentFile)
    {
        return false;
    }

    bool IAttachId.isThisMsg(vim.Marker.DiffComment diffCmnt, vim.Marker.CDELink cdeLink)
    {
        return diffCmnt != null && cdeLink != null && diffCmnt.GUID == diffGuid && Project.CDELink.IsEquals(this.cdeLink, cdeLink);
    }
}
