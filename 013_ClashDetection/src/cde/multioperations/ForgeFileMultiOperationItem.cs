/*
 * Wraps a Forge file as a multi-operation item, always marked as a file, with its name taken from
 * ForgeHelper.GetName. It forwards the file to the loader, the offline-state changer and the link
 * helper.
 */
using amazon.lib;
using static amazon.lib.Forge;
using cde.util;
using static Markers2;

namespace cde.multioperations
{
    public class ForgeFileMultiOperationItem : BaseMultiOperationItem<string>
    {
        private ItemInfo file;

        public ForgeFileMultiOperationItem(ItemInfo file, CDEItemFlags flags, string fileExtensionNoDot) : base(file.id, false, ForgeHelper.GetName(file), flags, fileExtensionNoDot)
        {
            this.file = file;
        }

        public override void LoadIn(IMultiOperationFileLoader loader)
        {
            loader.Load(file);
        }

        public override VimCdeLinkData? ToCDELink()
        {
            // Always attempts a link, since this type only wraps files.
            return ForgeHelper.CreateMarkerCdeLink(file);
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.SetAvailableOffline(file, isAvailableOffline);
        }
    }
}
