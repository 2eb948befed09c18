/*
 * Identifies a plain attachment comment on a marker. It matches the marker by issue GUID and the
 * attachment comment by its own GUID, and never matches a diff comment with a CDE link.
 */
using System;

public struct VimAttachmentId : IAttachId
{
    private Guid issueGuid;
    private Guid attachGuid;

    public VimAttachmentId(Guid issueGuid, Guid attachGuid)
    {
        this.issueGuid = issueGuid;
        this.attachGuid = attachGuid;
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
        return vimAttachmentFile != null && vimAttachmentFile.GUID == attachGuid;
    }

    bool IAttachId.isThisMsg(vim.Marker.DiffComment diffCmnt, vim.Marker.CDELink cdeLink)
    {
        return false;
    }
}
