/*
 * Per-provider folder caches keyed by id. Each subclass extracts its own folder's id, and the
 * shared base stores the folder in a dictionary and raises OnFolderAdded.
 */
using System;
using System.Collections.Generic;
using amazon.lib;

namespace cde.util {
    public class BoxFoldersCache : FoldersCache<string, Box.Folder>, IBoxFoldersCacheReadOnly {
        public override void AddFolder(Box.Folder folder) {
            AddFolder(folder.id, folder);
        }
    }

    public class ProcoreFoldersCache : FoldersCache<long?, Procore.Folder>, IProcoreFoldersCacheReadOnly {
        public override void AddFolder(Procore.Folder folder) {
            AddFolder(folder.id, folder);
        }
    }

    public class ForgeFoldersCache : FoldersCache<string, Forge.FolderInfo>, IForgeFoldersCacheReadOnly {
        public override void AddFolder(Forge.FolderInfo folder) {
            AddFolder(folder.id, folder);
        }
    }

    public abstract class FoldersCache<ID, FOLDER> : IFoldersCacheReadOnly<ID, FOLDER> {
        Dictionary<ID, FOLDER> dict = new Dictionary<ID, FOLDER>();
        public event Action OnFolderAdded;

        public abstract void AddFolder(FOLDER folder);

        protected void AddFolder(ID id, FOLDER folder) {
            // Dictionary.Add throws on an id that is already cached or on a null id, in which case
            // the event is not raised.
            dict.Add(id, folder);
            OnFolderAdded?.Invoke();
        }

        public bool TryGetValue(ID id, out FOLDER folder) {
            return dict.TryGetValue(id, out folder);
        }

        /// <summary>
        /// Clearing does not raise OnFolderAdded.
        /// </summary>
        public void Clear() {
            dict.Clear();
        }
    }
}
