/*
 * Forge context for the shortcut view of top folders. The folders of the answer become rows with
 * no files, the path source defaults to the shortcut one, the project title serves as folder name,
 * and the selection checker holds no checks.
 */
using amazon.lib;
using static amazon.lib.Forge;
using cde.multioperations;

namespace cde.maingallery
{
   public class ForgeShortcutContext : ForgeBaseItemsContext
   {
      public ForgeShortcutContext(AnswerTopFolders topFoldersAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(topFoldersAnswer.folders, new System.Collections.Generic.List<ItemInfo>(), isOffline, headerPresenter, pathSource, searchData, itemToSelect)
      {
         if (this.pathSource == null)
         {
            this.pathSource = PathSource.CreateForForgeShortcut();
         }
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         return new CompositeMultiSelectionChecker();
      }

      protected override string GetCurrentFolderName()
      {
         return ForgeHelper.ForgeProjectTitle;
      }
   }
}
