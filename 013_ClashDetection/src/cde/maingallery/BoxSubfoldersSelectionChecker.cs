/*
 * Marks a Box item as selected, and not interactable, when any ancestor folder found in the
 * subfolder cache is selected for a multi-operation.
 */
using amazon.lib;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
    public class BoxSubfoldersSelectionChecker : BaseSubfoldersSelectionChecker<IBoxFoldersCacheReadOnly>
    {
        public BoxSubfoldersSelectionChecker(IBoxFoldersCacheReadOnly subfoldersCache, IMultiOperationDataProvider dataProvider)
            : base(subfoldersCache, dataProvider) { }

        public override bool IsSelected(BoxItemModel model) => CheckIsSelected(model.ParentId);
        public override bool IsInteractable(BoxItemModel model) => !CheckIsSelected(model.ParentId);

        private bool CheckIsSelected(string parentId)
        {
            // Walks up from the parent: for parent A (whose parent is B) and B (no parent), A is
            // checked, then B; after B the id is null and the loop ends. The next id is read
            // before the null check, so a null cache entry also ends the walk.
            while (parentId is not null && subfoldersCache.TryGetValue(parentId, out var subfolder))
            {
                parentId = subfolder?.parent?.id;

                if (subfolder is null) continue;
                var multiOpItem = new BoxMultiOperationItem(subfolder, true, BoxHelper.GetItemFlags(subfolder));

                if (dataProvider.IsItemSelected(multiOpItem))
                    return true;
            }

            return false;
        }
    }
}
