/*
 * Shared base for Forge gallery contexts. It turns the supported folders and the files of one
 * answer into IForgeItemModel rows, folders first, and shows them with a Forge table presenter.
 * When no path source is passed, derived constructors set one after this constructor; they also
 * supply the folder name and the selection checker. When the search spans subfolders, file items
 * resolve their path source per parent id.
 */
using System.Collections.Generic;
using amazon.lib;
using static amazon.lib.Forge;
using cde.multioperations;
using UnityEngine;

namespace cde.maingallery
{
   public abstract class ForgeBaseItemsContext : BaseItemsContext<IForgeItemModel, ForgeRowPresenter>
   {
      /// <summary>
      /// May still be null while this constructor's TryAddItems runs; derived constructors fill it
      /// in afterwards.
      /// </summary>
      protected PathSource pathSource;

      /// <summary>
      /// Keyed by parent id; entries are created on first request and kept for the context's
      /// lifetime.
      /// </summary>
      Dictionary<string, PathSource> childPathSourceCache = new Dictionary<string, PathSource>();

      protected ForgeBaseItemsContext(List<FolderInfo> folders, List<ItemInfo> files, bool isOffline, TableHeaderPresenter headerPresenter,
         PathSource pathSource = null, SearchParams searchData = null, IMainGalleryItemId itemToSelect = null)
         : base(isOffline, headerPresenter, searchData, itemToSelect)
      {
         this.pathSource = pathSource;

         List<IForgeItemModel> models = new List<IForgeItemModel>();
         foreach (FolderInfo folder in folders)
         {
            // Folders that fail IsSupportedFolder are dropped; files are added without a check.
            if (ForgeHelper.IsSupportedFolder(folder))
            {
               models.Add(new ForgeFolderModel(folder));
            }
         }
         foreach (ItemInfo item in files)
         {
            models.Add(new ForgeFileModel(item));
         }
         TryAddItems(models);
      }

      public override PathSource GetOwnPathSource()
      {
         return pathSource;
      }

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
         // Without subfolder search every file lies in the shown folder, so the own path source is
         // used.
         if (searchData == null || !searchData.includeSubfolders)
         {
            return GetOwnPathSource();
         }

         PathSource pathSource;
         if (!childPathSourceCache.TryGetValue(item.ParentId, out pathSource))
         {
            pathSource = PathSource.CreateForForge(item.ParentId);
            childPathSourceCache.Add(item.ParentId, pathSource);
         }
         return pathSource;
      }

      protected override MainGalleryTablePresenter<IForgeItemModel, ForgeRowPresenter> CreateTablePresenter(IMainGalleryTablePrefabs tablePrefabSource)
      {
         return new ForgeTablePresenter(tablePrefabSource);
      }
   }
}
