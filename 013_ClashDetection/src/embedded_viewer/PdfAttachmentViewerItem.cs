/*
 * Viewer caller for a PDF marker attachment. It matches attachment comments by GUID, never matches
 * diff comments, and opens the attachment as a sheet.
 */
using aux;
using static vim.Marker;

namespace embedded_viewer
{
    public class PdfAttachmentViewerItem : IAttachmentViewerCaller
    {
        public MarkerAttach attach;

        bool IAttachmentViewerCaller.CheckIsThis(AttachmentComment attach)
        {
            // A null comment never matches.
            return attach != null ? this.attach.comment.GUID == attach.GUID : false;
        }

        bool IAttachmentViewerCaller.CheckIsThis(DiffComment diff, CDELink link)
        {
            return false;
        }

        public void ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenSheet(attach);
        }

        public PdfAttachmentViewerItem(MarkerAttach attach)
        {
            this.attach = attach;
        }
    }

}
