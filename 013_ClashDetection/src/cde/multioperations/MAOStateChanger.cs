using System.Collections.Generic;
using Forge = amazon.lib.Forge;
using Procore = amazon.lib.Procore;
using Box = amazon.lib.Box;

namespace cde.multioperations
{
    /// <summary>
    /// Makes CDE items available offline (MAO) or removes them from it. Each item tells the
    /// changer what it is (BaseMultiOperationItem.SetAvailableOffline); Apply then hands the folder
    /// and file ids to each service's helper, one call per service and direction. Written from its
    /// callers (MainGalleryMode, the *MultiOperationItem classes).
    /// </summary>
    public class MAOStateChanger
    {
        readonly HashSet<BaseMultiOperationItem> toMakeAvailable;
        readonly HashSet<BaseMultiOperationItem> toRemove;

        /// <summary>
        /// True when one item is changed from its own toggle (the gallery then redraws that item).
        /// </summary>
        public bool IsSingleItem { get; }

        class Ids<ID>
        {
            public readonly List<ID> folders = new List<ID>();
            public readonly List<ID> files = new List<ID>();
            public bool IsEmpty => folders.Count == 0 && files.Count == 0;
        }

        // index 0: removed, 1: made available
        readonly Ids<string>[] forge = { new Ids<string>(), new Ids<string>() };
        readonly Ids<long?>[] procore = { new Ids<long?>(), new Ids<long?>() };
        readonly Ids<string>[] box = { new Ids<string>(), new Ids<string>() };

        public MAOStateChanger(HashSet<BaseMultiOperationItem> toMakeAvailable, HashSet<BaseMultiOperationItem> toRemove, bool isSingleItem)
        {
            this.toMakeAvailable = toMakeAvailable;
            this.toRemove = toRemove;
            IsSingleItem = isSingleItem;
        }

        public void SetAvailableOffline(Forge.FolderInfo folder, bool isAvailableOffline) => forge[index(isAvailableOffline)].folders.Add(folder.id);
        public void SetAvailableOffline(Forge.ItemInfo file, bool isAvailableOffline) => forge[index(isAvailableOffline)].files.Add(file.id);
        public void SetAvailableOffline(Procore.Folder folder, bool isAvailableOffline) => procore[index(isAvailableOffline)].folders.Add(folder.id);
        public void SetAvailableOffline(Procore.File file, bool isAvailableOffline) => procore[index(isAvailableOffline)].files.Add(file.id);

        public void SetAvailableOffline(Box.ItemShort item, bool isAvailableOffline)
        {
            var ids = box[index(isAvailableOffline)];
            if (BoxHelper.CheckIsFolder(item))
                ids.folders.Add(item.id);
            else
                ids.files.Add(item.id);
        }

        static int index(bool isAvailableOffline) => isAvailableOffline ? 1 : 0;

        public void Apply()
        {
            if (toMakeAvailable != null)
                foreach (var item in toMakeAvailable)
                    item.SetAvailableOffline(this, true);
            if (toRemove != null)
                foreach (var item in toRemove)
                    item.SetAvailableOffline(this, false);

            for (int i = 0; i < 2; i++)
            {
                bool isAvailableOffline = i == 1;
                if (!forge[i].IsEmpty)
                    ForgeHelper.SetCDEItemsAvailableOffline(forge[i].folders, forge[i].files, isAvailableOffline);
                if (!procore[i].IsEmpty)
                    ProcoreHelper.SetCDEItemsAvailableOffline(procore[i].folders, procore[i].files, isAvailableOffline);
                if (!box[i].IsEmpty)
                    BoxHelper.SetCDEItemsAvailableOffline(box[i].folders, box[i].files, isAvailableOffline);
            }
        }
    }
}
