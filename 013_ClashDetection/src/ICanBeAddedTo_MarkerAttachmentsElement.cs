using vim;

public interface ICanBeAddedTo_MarkerAttachmentsElement
{
    Marker.Comment Comment { get; }

    void CreateIn(IMarkerAttachmentsElement attaches);
}
