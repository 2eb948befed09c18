/*
 * An item that exposes a marker comment and can create itself inside an attachments element.
 */
using vim;

public interface ICanBeAddedTo_MarkerAttachmentsElement
{
    vim.Marker.Comment Comment { get; }

    void CreateIn(IMarkerAttachmentsElement attaches);
}
