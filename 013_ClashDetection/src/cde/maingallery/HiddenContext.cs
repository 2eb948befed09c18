/*
 * Hides the gallery view and clears its tree-trace provider and secondary data; there is nothing
 * to release.
 */
namespace cde.maingallery
{
   public class HiddenContext : IMainGalleryContext
   {
      public void ShowIn(MainGalleryModeView view)
      {
         view.Hide();
         view.SetTreeTraceDataProvider(null);
         view.SetSecondaryContextData(null, false);
      }

      public void Dispose()
      {
      }
   }
}
