/*
 * Forge context for a plain folder view. Rows come from the folder-contents answer, while the
 * folder-info answer supplies the folder behind the name, the default path source and the
 * selection checker.
 */
using amazon.lib;
using static amazon.lib.Forge;
using cde.multioperations;

namespace cde.maingallery
{
   public class ForgeFolderContext : ForgeBaseItemsContext
   {
      private FolderInfo currentFolder;

      public ForgeFolderContext(AnswerFolderInfo infoAnswer, AnswerFolderContents contentAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(contentAnswer.folders, contentAnswer.items, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
      {
         // Assigned after the base constructor has added the rows; with no view attached yet,
         // nothing there reads it.
         currentFolder = infoAnswer.folder;
         if (this.pathSource == null)
         {
            this.pathSource = PathSource.CreateForForge(currentFolder);
         }
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         return new ForgeCurrentFolderSelectionChecker(currentFolder, dataProvider);
      }

      protected override string GetCurrentFolderName()
      {
         return ForgeHelper.GetName(currentFolder);
      }
   }
}
