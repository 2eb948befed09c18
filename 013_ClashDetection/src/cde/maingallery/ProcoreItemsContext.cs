/*
 * Lists one already fetched Procore folder: its subfolders and files become IProcoreItemModel
 * rows, folders first, and every item reports the folder's own path source. The folder also
 * supplies the displayed name and the current-folder selection checker. The recursive search
 * context builds on this class.
 */
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Procore;
using cde.multioperations;

namespace cde.maingallery
{
   public class ProcoreItemsContext : BaseItemsContext<IProcoreItemModel, ProcoreRowPresenter>
   {
      /// <summary>
      /// Protected so the recursive search context can compare item parents with its id.
      /// </summary>
      protected Folder currentFolder;
      PathSource pathSource;

      public ProcoreItemsContext(Folder currentFolder, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(isOffline, headerPresenter, searchData, itemToSelect)
      {
         this.currentFolder = currentFolder;

         List<IProcoreItemModel> items = new List<IProcoreItemModel>();
         // folders and files are iterated without null checks, so both lists must be non-null
         // here.
         foreach (Folder folder in currentFolder.folders)
         {
            items.Add(new ProcoreFolderModel(folder));
         }
         foreach (File file in currentFolder.files)
         {
            items.Add(new ProcoreFileModel(file));
         }
         // The path source is assigned after this call, so it is still null while TryAddItems
         // runs; no view is attached at that point.
         TryAddItems(items);

         this.pathSource = pathSource;
         if (this.pathSource == null)
         {
            this.pathSource = PathSource.CreateForProcore(currentFolder);
         }
      }

      protected override MainGalleryTablePresenter<IProcoreItemModel, ProcoreRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs prefabs)
      {
         return new ProcoreTablePresenter(prefabs);
      }

      public override IMultiOperationSelectionChecker GetMultiOperationSelectionChecker(cde.multioperations.IMultiOperationDataProvider dataProvider)
      {
         return new ProcoreCurrentFolderSelectionChecker(currentFolder, dataProvider);
      }

      protected override string GetCurrentFolderName()
      {
         return currentFolder.name;
      }

      public override PathSource GetOwnPathSource()
      {
         return pathSource;
      }

      public override PathSource GetPathSourceForItem(BoxItemModel item)
      {
         return GetOwnPathSource();
      }

      /// <summary>
      /// All overloads return the folder's path source; the recursive search context overrides this
      /// Procore overload.
      /// </summary>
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
