/*
 * Image viewer item that selects a revision, loads into a presenter and offers last-version
 * selection.
 */
namespace embedded_viewer
{
    public interface IImageViewerItem : IViewerItem
    {
        void SelectRevision(NN<IRevisionItem> revisionItem);
        void LoadIn(BaseImagePresenter presenter);
        ICanSelectMyLastVersion CanSelectLastVersion();
    }
}
