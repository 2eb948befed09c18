/*
 * Extends the Procore folder context with a recursive search. The current folder's rows come from
 * the base constructor, then a subfolder loader reports further folders whose subfolders and files
 * are added as they arrive. Each loaded folder is cached by id; this cache backs the subfolder
 * selection checker and the path sources for items outside the current folder. Those path sources
 * are cached per parent id. Load errors are logged, the loader's offline flag is mirrored, and
 * Dispose stops the loader, clears the folder cache and detaches the handlers.
 */
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Procore;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
   public class ProcoreRecursiveSearchContext : ProcoreItemsContext
   {
      private ProcoreFoldersCache loadedFoldersCache;
      private ProcoreSubfoldersLoader subfoldersLoader;
      private SearchErrorOutput errorOutput;

      /// <summary>
      /// The loader is still null during the base constructor's TryAddItems, so this reports
      /// waiting then, and an empty current folder does not show the empty state.
      /// </summary>
      protected override bool IsWaitingForAdditionalData { get { return subfoldersLoader?.IsLoading ?? true; } }

      /// <summary>
      /// Path sources for items outside the current folder, keyed by parent id; never cleared, not
      /// even in Dispose.
      /// </summary>
      Dictionary<long?, PathSource> childPathSourceCache = new Dictionary<long?, PathSource>();

      /// <summary>
      /// searchData is dereferenced in this constructor and must not be null.
      /// </summary>
      public ProcoreRecursiveSearchContext(Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData,
         PathSource pathSource = null, IMainGalleryItemId itemToSelect = null)
         : base(currentFolder, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
      {
         subfoldersLoader = new ProcoreSubfoldersLoader(currentFolder);
         subfoldersLoader.OnLoadError += SubfoldersLoader_OnLoadError;
         subfoldersLoader.OnLoadedFolder += SubfoldersLoader_OnLoadedFolder;
         subfoldersLoader.IsOffline.OnChanged += SetOffline;
         subfoldersLoader.Load();

         loadedFoldersCache = new ProcoreFoldersCache();
         loadedFoldersCache.AddFolder(currentFolder);
         errorOutput = new SearchErrorOutput(searchData.ValueStr, currentFolder.name, ProcoreHelper.NotLoggedInText);
      }

      private void SubfoldersLoader_OnLoadError(string folderTitle, ResultInfo result)
      {
         errorOutput.Log(result);
         // Re-pushes secondary data so the view sees the current waiting and offline flags.
         RefreshSecondaryData();
      }

      private void SubfoldersLoader_OnLoadedFolder(Folder folder)
      {
         List<IProcoreItemModel> items = new List<IProcoreItemModel>();
         // Unlike the base constructor, missing folder or file lists are tolerated here and give
         // an empty batch.
         if (folder?.folders != null)
         {
            foreach (Folder itemFolder in folder.folders)
            {
               items.Add(new ProcoreFolderModel(itemFolder));
            }
         }
         if (folder?.files != null)
         {
            foreach (File file in folder.files)
            {
               items.Add(new ProcoreFileModel(file));
            }
         }
         loadedFoldersCache.AddFolder(folder);
         TryAddItems(items);
      }

      /// <summary>
      /// Example: an item whose parent 42 is in loadedFoldersCache gets a path source built from
      /// that folder, stored under 42, and later items with parent 42 reuse it. Once stored, an
      /// entry built from the id alone stays, even if that folder loads later.
      /// </summary>
      public override PathSource GetPathSourceForItem(IProcoreItemModel item)
      {
         PathSource result;
         if (item == null || item.ParentId == currentFolder.id)
         {
            result = GetOwnPathSource();
         }
         else if (item.ParentId == null)
         {
            // Dictionary does not accept null keys, so a null parent id is not cached.
            result = PathSource.CreateForProcore(item.ParentId);
         }
         else if (!childPathSourceCache.TryGetValue(item.ParentId, out result))
         {
            if (loadedFoldersCache.TryGetValue(item.ParentId, out Folder folder))
            {
               result = PathSource.CreateForProcore(folder);
            }
            else
            {
               result = PathSource.CreateForProcore(item.ParentId);
            }

            // ParentId is not null here, as Dictionary does not accept null keys.
            childPathSourceCache.Add(item.ParentId, result);
         }

         return result;
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         var subfoldersChecker = new ProcoreSubfoldersSelectionChecker(loadedFoldersCache, dataProvider);
         return new CompositeMultiSelectionChecker(base.GetMultiOperationSelectionChecker(dataProvider), subfoldersChecker);
      }

      public override void Dispose()
      {
         base.Dispose();

         subfoldersLoader.Dispose();
         loadedFoldersCache.Clear();

         subfoldersLoader.OnLoadError -= SubfoldersLoader_OnLoadError;
         subfoldersLoader.OnLoadedFolder -= SubfoldersLoader_OnLoadedFolder;
         subfoldersLoader.IsOffline.OnChanged -= SetOffline;
      }
   }
}
