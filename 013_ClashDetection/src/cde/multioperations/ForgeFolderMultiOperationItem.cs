/*
 * Wraps a Forge folder as a multi-operation item. A folder has no load action and no link, but its
 * offline state can still be changed through the changer.
 */
using amazon.lib;
using static amazon.lib.Forge;
using cde.util;
using static Markers2;

namespace cde.multioperations
{
    public class ForgeFolderMultiOperationItem : BaseMultiOperationItem<string>
    {
        private FolderInfo folder;

        public ForgeFolderMultiOperationItem(FolderInfo folder, CDEItemFlags flags) : base(folder.id, true, ForgeHelper.GetName(folder), flags)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Loading is a no-op for folders, so a multi-load over a mixed selection simply skips
        /// them.
        /// </summary>
        public override void LoadIn(IMultiOperationFileLoader loader)
        {
        }

        public override VimCdeLinkData? ToCDELink()
        {
            // Folders never produce a link.
            return null;
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.SetAvailableOffline(folder, isAvailableOffline);
        }
    }
}
