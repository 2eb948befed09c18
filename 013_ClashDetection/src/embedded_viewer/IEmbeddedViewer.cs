/*
 * Embedded viewer contract for opening images, plain or 360, and sheets from a revision, an
 * attachment or a file page. Where aux data is optional it is default(Viewer.AuxData).
 * EmbeddedShowType names the three display kinds.
 */
using static ralveto.Project;

namespace embedded_viewer
{
    public interface IEmbeddedViewer
    {
        void OpenImg(ImageAttachConfig input, Viewer.AuxData auxData = default(Viewer.AuxData));
        void OpenImg(NN<ICdeFile> file, bool as360, Viewer.AuxData auxData);
        void OpenSheet(NN<SheetRevision> revision, Viewer.AuxData auxData = default(Viewer.AuxData));
        void OpenSheet(MarkerAttach pdfAttach, Viewer.AuxData auxData = default(Viewer.AuxData));
        void OpenSheet(NN<ICdeFile> file, Page page, Viewer.AuxData auxData);
    }

    public enum EmbeddedShowType
    {
        IMG,
        IMG_360,
        SHEET
    }
}
