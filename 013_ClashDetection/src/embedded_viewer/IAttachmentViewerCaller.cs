/*
 * Viewer caller able to check whether it belongs to an attachment comment or to a diff comment
 * with a link.
 */
using vim;
using static vim.Marker;

namespace embedded_viewer
{
    public interface IAttachmentViewerCaller : IViewerCaller
    {
        bool CheckIsThis(AttachmentComment attach);
        bool CheckIsThis(DiffComment diff, CDELink link);
    }
}
