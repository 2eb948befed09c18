/*
 * Forge search over the project root. The top folders become rows, and one search loader per
 * supported top folder adds the matching files when it finishes. Each loader removes and disposes
 * itself on success or error, and the context counts as waiting while any loader remains. Offline
 * results set the offline flag, errors are logged, and Dispose stops the loaders still running.
 */
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Forge;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
   public class ForgeRootSearchContext : ForgeBaseItemsContext
   {
      private SearchErrorOutput errorOutput;
      private List<ForgeSubfolderSearchLoader> loaders;

      /// <summary>
      /// During the base constructor loaders is still null, and comparing null with 0 gives false,
      /// so the top-folder batch is treated as not waiting.
      /// </summary>
      protected override bool IsWaitingForAdditionalData { get { return loaders?.Count > 0; } }

      public ForgeRootSearchContext(AnswerTopFolders topFoldersAnswer, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(topFoldersAnswer.folders, new List<ItemInfo>(), isOffline, headerPresenter, pathSource, searchData, itemToSelect)
      {
         // searchData must be non-null. The error output is created before any loader starts
         // because Loader_OnError uses it.
         errorOutput = new SearchErrorOutput(searchData.ValueStr, GetCurrentFolderName(), ForgeHelper.NotLoggedInText);

         List<FolderInfo> folders = topFoldersAnswer.folders;
         loaders = new List<ForgeSubfolderSearchLoader>();
         if (folders != null)
         {
            foreach (FolderInfo folder in folders)
            {
               if (ForgeHelper.IsSupportedFolder(folder))
               {
                  CreateLoader(folder);
               }
            }
         }
         if (this.pathSource == null)
         {
            this.pathSource = PathSource.CreateForForgeShortcut();
         }
      }

      private void CreateLoader(FolderInfo folder)
      {
         var loader = new ForgeSubfolderSearchLoader(folder, searchData.ValueStr);
         // The lambdas capture the loader so each handler removes exactly that instance from the
         // list.
         loader.OnSuccess += (list, isOffline) => { Loader_OnSuccess(loader, list, isOffline); };
         loader.OnError += (result) => { Loader_OnError(loader, result); };
         loaders.Add(loader);
         loader.Load();
      }

      private void Loader_OnSuccess(ForgeSubfolderSearchLoader loader, List<ItemInfo> list, bool isOffline)
      {
         // The loader is removed before TryAddItems so IsWaitingForAdditionalData already counts
         // it as done. When the last loader returns no files and nothing is held, the view shows
         // empty instead of loading.
         loaders.Remove(loader);
         loader.Dispose();

         List<IForgeItemModel> items = new List<IForgeItemModel>();
         if (list != null)
         {
            foreach (ItemInfo info in list)
            {
               items.Add(new ForgeFileModel(info));
            }
         }
         TryAddItems(items);

         // Only true is applied, so one offline result keeps the context offline even if other
         // loaders answer online.
         if (isOffline)
         {
            SetOffline(isOffline);
         }
      }

      private void Loader_OnError(ForgeSubfolderSearchLoader loader, ResultInfo result)
      {
         // An error adds no batch; the failure is only logged.
         loaders.Remove(loader);
         loader.Dispose();
         errorOutput.Log(result);
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         // An empty composite, so no selection checks are added for the root view.
         return new CompositeMultiSelectionChecker();
      }

      protected override string GetCurrentFolderName()
      {
         return ForgeHelper.ForgeProjectTitle;
      }

      public override void Dispose()
      {
         base.Dispose();
         foreach (ForgeSubfolderSearchLoader loader in loaders)
         {
            loader.Dispose();
         }
         loaders.Clear();
      }
   }
}
