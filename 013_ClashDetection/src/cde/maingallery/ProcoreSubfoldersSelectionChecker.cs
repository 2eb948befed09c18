/*
 * Marks Procore files and folders as selected, and not interactable, when an ancestor folder in
 * the subfolder cache is selected for a multi-operation.
 */
using amazon.lib;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
    public class ProcoreSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<IProcoreFoldersCacheReadOnly>
    {
        public ProcoreSubfoldersSelectionChecker(IProcoreFoldersCacheReadOnly subfoldersCache, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCache, dataProvider) { }

        public override bool IsSelected(ProcoreFileModel model) => CheckIsSelected(model.ParentId);
        public override bool IsSelected(ProcoreFolderModel model) => CheckIsSelected(model.ParentId);

        public override bool IsInteractable(ProcoreFileModel model) => !CheckIsSelected(model.ParentId);
        public override bool IsInteractable(ProcoreFolderModel model) => !CheckIsSelected(model.ParentId);

        private bool CheckIsSelected(long? parentId)
        {
            // Walks up from the parent using nullable ids. For parent 5 whose cached parent_id is
            // 3, folder 5 is checked, then the walk continues with 3 while the cache holds it; it
            // stops at the first id the cache does not hold.
            while (subfoldersCache.TryGetValue(parentId, out var subfolder))
            {
                parentId = subfolder?.parent_id;
                if (!parentId.HasValue) break;

                var multiOpItem = new ProcoreFolderMultiOperationItem(subfolder, ProcoreHelper.GetFolderFlags(subfolder));

                if (dataProvider.IsItemSelected(multiOpItem))
                    return true;
            }

            return false;
        }
    }
}
