using amazon.lib;
using static amazon.lib.Procore;
using cde.util;
using static Markers2;
using System;

namespace cde.multioperations
{
    /// <summary>
    /// Wraps a Procore folder as a multi-operation item. Folders load nothing and produce no link,
    /// but their offline state can be changed through the changer.
    /// </summary>
    public class ProcoreFolderMultiOperationItem : BaseMultiOperationItem<Nullable<long>>
    {
        private Folder folder;

        public ProcoreFolderMultiOperationItem(Folder folder, CDEItemFlags flags) : base(folder.id, true, folder.name, flags)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Loading is a no-op for folders.
        /// </summary>
        public override void LoadIn(IMultiOperationFileLoader loader)
        {
        }

        /// <summary>
        /// Folders never produce a link.
        /// </summary>
        public override VimCdeLinkData? ToCDELink()
        {
            return null;
        }

        public override void SetAvailableOffline(MAOStateChanger changer, bool isAvailableOffline)
        {
            changer.SetAvailableOffline(folder, isAvailableOffline);
        }
    }
}
