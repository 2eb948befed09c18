/*
 * Marks Forge files and folders as selected, and not interactable, when an ancestor folder in the
 * loader's subfolder cache is selected for a multi-operation. The checker owns the cache loader:
 * it starts it on the first query and disposes it together with the cache subscription.
 */
using amazon.lib;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
    public class ForgeSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<IForgeFoldersCacheReadOnly>
    {
        private ForgeSubfoldersCacheLoader subfoldersCacheLoader;

        public ForgeSubfoldersSelectionChecker(ForgeSubfoldersCacheLoader subfoldersCacheLoader, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCacheLoader.Cache, dataProvider)
        {
            this.subfoldersCacheLoader = subfoldersCacheLoader;
        }

        public override bool IsSelected(ForgeFileModel model) => CheckIsSelected(model.ParentId);

        public override bool IsSelected(ForgeFolderModel model) => CheckIsSelected(model.ParentId);

        public override bool IsInteractable(ForgeFileModel model) => !CheckIsSelected(model.ParentId);
        public override bool IsInteractable(ForgeFolderModel model) => !CheckIsSelected(model.ParentId);

        private bool CheckIsSelected(string parentId)
        {
            // Loading starts lazily on the first query. Until the cache fills, the walk finds
            // nothing and items read as unselected; each added folder then raises OnRefresh so
            // callers can ask again.
            if (!subfoldersCacheLoader.WasLoadingStarted)
                subfoldersCacheLoader.Load();

            while (subfoldersCache.TryGetValue(parentId, out var subfolder))
            {
                parentId = subfolder.parent_folder_id;

                var multiOpItem = new ForgeFolderMultiOperationItem(subfolder, ForgeHelper.GetFolderFlags(subfolder));

                if (dataProvider.IsItemSelected(multiOpItem))
                    return true;
            }

            return false;
        }

        public override void Dispose()
        {
            base.Dispose();
            subfoldersCacheLoader.Dispose();
        }
    }
}
