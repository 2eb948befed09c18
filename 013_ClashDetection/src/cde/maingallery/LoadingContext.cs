/*
 * Placeholder context shown while content is fetched. The view shows its loading state with the
 * waiting flag set and no folder name, and every path source request returns the one given to the
 * constructor, which may be null.
 */
namespace cde.maingallery
{
   public class LoadingContext : IMainGalleryContext, IPathSourceProvider
   {
      private TableHeaderPresenter headerPresenter;
      private PathSource pathSource;

      public LoadingContext(TableHeaderPresenter headerPresenter, PathSource pathSource = null)
      {
         this.pathSource = pathSource;
         this.headerPresenter = headerPresenter;
      }

      public void ShowIn(MainGalleryModeView view)
      {
         view.ShowLoading(headerPresenter);
         view.SetTreeTraceDataProvider(this);
         // Unlike the item contexts, this context pushes no offline flag.
         view.SetSecondaryContextData(null, true);
      }

      public void Dispose()
      {
      }

      public PathSource GetOwnPathSource()
      {
         return pathSource;
      }

      public PathSource GetPathSourceForItem(BoxItemModel item)
      {
         return GetOwnPathSource();
      }

      public PathSource GetPathSourceForItem(IProcoreItemModel item)
      {
         return GetOwnPathSource();
      }

      public PathSource GetPathSourceForItem(ForgeFileModel item)
      {
         return GetOwnPathSource();
      }

      public PathSource GetPathSourceForItem(ForgeFolderModel item)
      {
         return GetOwnPathSource();
      }
   }
}
