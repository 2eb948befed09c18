/*
 * A navigation state that reopens an issue's chat on a given attachment. Go asks Markers2 to jump
 * from the gallery to the marker by its GUID, passing the attachment id and the go-back mode. The
 * constructor is private, so instances come only from the two Create overloads. One builds a CDE
 * attachment id from the marker, diff and CDE link; the other builds a VIM attachment id from the
 * marker and comment GUIDs.
 */
using aux;
using System;

public struct IssueChatState : IState
{
    private Guid guid;
    private IAttachId attach;
    private Markers2.eGoBackToChatModes mode;

    private IssueChatState(Guid guid, IAttachId attach, Markers2.eGoBackToChatModes mode)
    {
        this.guid = guid;
        this.attach = attach;
        this.mode = mode;
    }

    void IState.Go() => Singleton<Markers2>.Instance.ToMarkerFromGallery(guid, attach, mode);

    public static IssueChatState Create(GUIMarkerChat.CdeAttachClick data, Markers2.eGoBackToChatModes mode)
    {
        var cdeAttach = new CdeAttachmentId(data.marker.GUID, data.diff.GUID, data.cdeLink);
        return new IssueChatState(data.marker.GUID, cdeAttach, mode);
    }
    public static IssueChatState Create(MarkerAttach data, Markers2.eGoBackToChatModes mode)
    {
        var vimAttach = new VimAttachmentId(data.marker.GUID, data.comment.GUID);
        return new IssueChatState(data.marker.GUID, vimAttach, mode);
    }
}
