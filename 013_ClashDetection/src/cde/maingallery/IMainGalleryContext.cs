/*
 * Contract for a gallery context that shows itself in a view and is disposed.
 */
namespace cde.maingallery
{
    public interface IMainGalleryContext
    {
        void ShowIn(MainGalleryModeView view);
        void Dispose();
    }
}
