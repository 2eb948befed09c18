using vim;

public interface IAttachId
{
    bool isThisIssue(Marker data);

    bool isThisMsg(Marker.BaseAttachmentComment vimAttachmentFile);

    bool isThisMsg(Marker.DiffComment diffCmnt, Marker.CDELink cdeLink);
}
