/*
 * Lists the already fetched entries of one Box folder as BoxItemModel rows. Every item reports the
 * folder's own path source, and multi-selection is checked against that folder only.
 */
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Box;
using cde.multioperations;

namespace cde.maingallery
{
   public class BoxItemsContext : BaseItemsContext<BoxItemModel, BoxRowPresenter>
   {
      /// <summary>
      /// Protected so the recursive search context can compare item parents against this folder's
      /// id.
      /// </summary>
      protected Folder currentFolder;
      private PathSource pathSource;

      public BoxItemsContext(Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(isOffline, headerPresenter, searchData, itemToSelect)
      {
         this.currentFolder = currentFolder;

         // A folder with no item collection or no entries adds no batch here; each model records
         // this folder's id as its parent.
         List<ItemShort> entries = currentFolder.item_collection?.entries;
         if (entries != null)
         {
            List<BoxItemModel> items = new List<BoxItemModel>();
            foreach (ItemShort itemInfo in entries)
            {
               items.Add(new BoxItemModel(itemInfo, currentFolder.id));
            }
            TryAddItems(items);
         }
         // Set after TryAddItems; a caller-supplied path source wins, otherwise one is built from
         // the folder.
         this.pathSource = pathSource;
         if (this.pathSource == null)
         {
            this.pathSource = PathSource.CreateForBox(currentFolder);
         }
      }

      protected override MainGalleryTablePresenter<BoxItemModel, BoxRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs prefabs)
      {
         return new BoxTablePresenter(prefabs);
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         return new BoxCurrentFolderSelectionChecker(currentFolder, dataProvider);
      }

      protected override string GetCurrentFolderName()
      {
         return currentFolder.name;
      }

      public override PathSource GetOwnPathSource()
      {
         return pathSource;
      }

      /// <summary>
      /// Item kind and parent are ignored: all overloads return the folder's path source, and the
      /// recursive search context overrides this Box overload.
      /// </summary>
      public override PathSource GetPathSourceForItem(BoxItemModel item)
      {
         return GetOwnPathSource();
      }

      public override PathSource GetPathSourceForItem(IProcoreItemModel item)
      {
         return GetOwnPathSource();
      }

      public override PathSource GetPathSourceForItem(ForgeFolderModel item)
      {
         return GetOwnPathSource();
      }

      public override PathSource GetPathSourceForItem(ForgeFileModel item)
      {
         return GetOwnPathSource();
      }
   }
}
