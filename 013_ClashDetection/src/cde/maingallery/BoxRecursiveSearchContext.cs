/*
 * Extends the Box folder context with a recursive search. The current folder's entries come first
 * through the base constructor, then a subfolder loader reports further folders whose entries are
 * added as they arrive. Every loaded folder is kept in a cache keyed by id, which resolves path
 * sources for items outside the current folder and feeds the subfolder selection checker. Load
 * errors are logged and the loader's offline flag is mirrored into the context; Dispose stops the
 * loader, clears the cache and detaches the handlers.
 */
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Box;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
   public class BoxRecursiveSearchContext : BoxItemsContext
   {
      private BoxFoldersCache loadedFoldersCache;
      private BoxSubfoldersLoader subfoldersLoader;
      private SearchErrorOutput errorOutput;

      /// <summary>
      /// The loader is still null during the base constructor's TryAddItems, so this reports
      /// waiting then, and an empty current folder is not taken as an empty search result.
      /// </summary>
      protected override bool IsWaitingForAdditionalData { get { return subfoldersLoader?.IsLoading ?? true; } }

      /// <summary>
      /// searchData is dereferenced in this constructor and must not be null.
      /// </summary>
      public BoxRecursiveSearchContext(Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter, SearchParams searchData,
         PathSource pathSource = null, IMainGalleryItemId itemToSelect = null)
         : base(currentFolder, isOffline, headerPresenter, pathSource, searchData, itemToSelect)
      {
         subfoldersLoader = new BoxSubfoldersLoader(currentFolder);
         subfoldersLoader.OnLoadedFolder += SubfoldersLoader_OnLoadedFolder;
         subfoldersLoader.OnLoadError += SubfoldersLoader_OnLoadError;
         // SetOffline only stores the flag; the view sees it on the next RefreshSecondaryData.
         subfoldersLoader.IsOffline.OnChanged += SetOffline;
         subfoldersLoader.Load();

         loadedFoldersCache = new BoxFoldersCache();
         loadedFoldersCache.AddFolder(currentFolder);
         errorOutput = new SearchErrorOutput(searchData.ValueStr, currentFolder.name, BoxHelper.NotLoggedInText);
      }

      /// <summary>
      /// A null folder or one without entries still produces a TryAddItems call with an empty
      /// batch, so the view can move from loading to empty once the loader stops loading and
      /// nothing matched.
      /// </summary>
      private void SubfoldersLoader_OnLoadedFolder(Folder folder)
      {
         List<BoxItemModel> items = new List<BoxItemModel>();
         if (folder?.item_collection?.entries != null)
         {
            foreach (ItemShort itemInfo in folder.item_collection.entries)
            {
               items.Add(new BoxItemModel(itemInfo, folder.id));
            }
         }
         loadedFoldersCache.AddFolder(folder);
         TryAddItems(items);
      }

      private void SubfoldersLoader_OnLoadError(string folderTitle, ResultInfo result)
      {
         errorOutput.Log(result);
         // Re-pushes secondary data so the view picks up the current waiting and offline flags
         // after a failure.
         RefreshSecondaryData();
      }

      /// <summary>
      /// A null item or an item of the current folder uses the own path source. Other items use
      /// their parent folder from the cache when it has loaded, and otherwise a path source built
      /// from the parent id alone. Nothing is cached, so each call builds a new path source for
      /// subfolder items.
      /// </summary>
      public override PathSource GetPathSourceForItem(BoxItemModel item)
      {
         if (item == null || item.ParentId == currentFolder.id)
         {
            return base.GetPathSourceForItem(item);
         }

         if (item != null && item.ParentId != null && loadedFoldersCache.TryGetValue(item.ParentId, out Folder folder))
         {
            return PathSource.CreateForBox(folder);
         }

         return PathSource.CreateForBox(item.ParentId);
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         // Combines the base current-folder check with a check over every folder loaded so far.
         var subfoldersChecker = new BoxSubfoldersSelectionChecker(loadedFoldersCache, dataProvider);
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
