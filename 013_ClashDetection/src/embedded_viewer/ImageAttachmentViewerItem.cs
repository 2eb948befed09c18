/*
 * Viewer caller for one image attachment. It matches attachment comments by the GUID of its
 * config's comment, never matches diff comments, and opens its config through OpenImg.
 */
using aux;
using System;
using static vim.Marker;

namespace embedded_viewer
{
    public class ImageAttachmentViewerItem : IAttachmentViewerCaller
    {
        ImageAttachConfig input;

        /// <summary>
        /// Read from the config each time rather than stored.
        /// </summary>
        Guid guid { get { return input.attach.comment.GUID; } }

        public ImageAttachmentViewerItem(ImageAttachConfig input)
        {
            this.input = input;
        }

        bool IAttachmentViewerCaller.CheckIsThis(AttachmentComment attach)
        {
            // A null comment never matches.
            return attach != null ? guid == attach.GUID : false;
        }

        bool IAttachmentViewerCaller.CheckIsThis(DiffComment diff, CDELink link)
        {
            return false;
        }

        public void ShowIn(IEmbeddedViewer viewer)
        {
            viewer.OpenImg(input);
        }
    }
}
