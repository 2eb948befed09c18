/*
 * Decides once, in the constructor, whether the current Box folder or any folder in its
 * path_collection is selected for a multi-operation; the first selected folder found sets the flag
 * and stops the scan. Nothing is kept or subscribed, so Dispose has nothing to release.
 */
using amazon.lib;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
    public class BoxCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        public BoxCurrentFolderSelectionChecker(Box.Folder currentFolder, IMultiOperationDataProvider dataProvider)
        {
            // The flag starts false, so a folder with no selected ancestor is reported as outside
            // the selection.
            SetIsCurrentFolderInSelectionHierarchy(false);

            if (CheckFolderSelected(currentFolder, dataProvider))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
                return;
            }

            foreach (var item in currentFolder.path_collection.entries)
            {
                if (CheckFolderSelected(item, dataProvider))
                {
                    SetIsCurrentFolderInSelectionHierarchy(true);
                    return;
                }
            }
        }

        private bool CheckFolderSelected(Box.ItemShort item, IMultiOperationDataProvider dataProvider)
        {
            var flags = BoxHelper.GetItemFlags(item);
            var multiOpItem = new BoxMultiOperationItem(item, true, flags);
            var isSelected = dataProvider.IsItemSelected(multiOpItem);
            return isSelected;
        }

        public override void Dispose()
        {
        }
    }
}
