/*
 * Gallery mode contract: render into a CdeGalleryUI, then dispose.
 */
namespace cde
{
    public interface ICdeGalleryMode
    {
        void ShowIn(CdeGalleryUI ui);
        void Dispose();
    }
}
