/*
 * Wraps a Box item as a multi-operation item, taking its id and name from the item and passing the
 * item itself to the loader, the offline-state changer and the link helper.
 */
using amazon.lib;
using static amazon.lib.Box;
using cde.util;
using static Markers2;

namespace cde.multioperations
{
    public class BoxMultiOperationItem : BaseMultiOperationItem<string>
    {
        private ItemShort item;

        public BoxMultiOperationItem(ItemShort item, bool isFolder, CDEItemFlags flags, string fileExtension = null) : base(item.id, isFolder, item.name, flags, fileExtension)
        {
            this.item = item;
        }

        public override VimCdeLinkData? ToCDELink()
        {
            // Folders produce no link; files get a link built from the wrapped item.
            return (IsFolder) ? (VimCdeLinkData?)null : BoxHelper.CreateMarkerCdeLink(item);
        }

        /// <summary>
        /// Hands the item to the loader without checking IsFolder.
        /// </summary>
        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(item);
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.SetAvailableOffline(item, isAvailableOffline);
        }
    }
}
