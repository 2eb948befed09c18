/*
 * Forge context for a search that starts at a given folder. Rows come from a contents answer,
 * while the start folder's id and title drive the path source, the displayed name and the
 * selection checks. A subfolder cache loader for that folder backs the subfolder part of the
 * selection check and is disposed with the context.
 */
using amazon.lib;
using static amazon.lib.Forge;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
   public class ForgeFolderSearchContext : ForgeBaseItemsContext
   {
      private string beginSearchFromFolderId;
      private string beginSearchFromFolderTitle;
      private ForgeSubfoldersCacheLoader subfoldersCacheLoader;

      public ForgeFolderSearchContext(string beginSearchFromFolderId, string beginSearchFromFolderTitle, AnswerFolderContents contentAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(contentAnswer.folders, contentAnswer.items, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
      {
         this.beginSearchFromFolderId = beginSearchFromFolderId;
         this.beginSearchFromFolderTitle = beginSearchFromFolderTitle;
         // Created here for the selection checker; apart from that, this class only disposes it.
         subfoldersCacheLoader = new ForgeSubfoldersCacheLoader(beginSearchFromFolderId);

         if (this.pathSource == null)
         {
            this.pathSource = PathSource.CreateForForge(beginSearchFromFolderId);
         }
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         var currentFolderChecker = new ForgeCurrentFolderSelectionChecker(beginSearchFromFolderId, dataProvider);
         var subfoldersChecker = new ForgeSubfoldersSelectionChecker(subfoldersCacheLoader, dataProvider);
         return new CompositeMultiSelectionChecker(currentFolderChecker, subfoldersChecker);
      }

      protected override string GetCurrentFolderName()
      {
         // A null title falls back to the project title.
         return beginSearchFromFolderTitle ?? ForgeHelper.ForgeProjectTitle;
      }

      public override void Dispose()
      {
         base.Dispose();
         subfoldersCacheLoader.Dispose();
      }
   }
}
