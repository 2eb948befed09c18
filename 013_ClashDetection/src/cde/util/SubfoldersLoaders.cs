using System;
using amazon.lib;

namespace cde.util {
    /// <summary>
    /// Loads every folder below a Box folder, one request per folder, and reports each loaded folder
    /// (OnLoadedFolder) or each failed one with its title (OnLoadError). IsLoading holds while a
    /// request is out; IsOffline turns true when any answer came from the offline cache. Written
    /// from BoxRecursiveSearchContext.
    /// </summary>
    public class BoxSubfoldersLoader : SubfoldersLoader<Box.Folder> {
        readonly Box.Folder root;

        public BoxSubfoldersLoader(Box.Folder root) {
            this.root = root;
        }

        public override void Load() {
            LoadSubfoldersOf(root);
        }

        void LoadSubfoldersOf(Box.Folder folder) {
            if (folder?.item_collection?.entries == null)
                return;
            foreach (var entry in folder.item_collection.entries) {
                if (entry != null && BoxHelper.CheckIsFolder(entry))
                    Request(new BoxFolderLoader(entry), entry.name, LoadSubfoldersOf);
            }
        }
    }

    /// <summary>
    /// The same for a Procore folder. Written from ProcoreRecursiveSearchContext.
    /// </summary>
    public class ProcoreSubfoldersLoader : SubfoldersLoader<Procore.Folder> {
        readonly Procore.Folder root;

        public ProcoreSubfoldersLoader(Procore.Folder root) {
            this.root = root;
        }

        public override void Load() {
            LoadSubfoldersOf(root);
        }

        void LoadSubfoldersOf(Procore.Folder folder) {
            if (folder?.folders == null)
                return;
            foreach (var subfolder in folder.folders) {
                if (subfolder != null)
                    Request(new ProcoreFolderLoader(subfolder), subfolder.name, LoadSubfoldersOf);
            }
        }
    }

    public abstract class SubfoldersLoader<FOLDER> {
        int pending;
        bool disposed;

        public event Action<FOLDER> OnLoadedFolder;
        public event Action<string, ResultInfo> OnLoadError;

        public EventedProperty<bool> IsOffline { get; } = new EventedProperty<bool>(false);

        public bool IsLoading => pending > 0;

        public abstract void Load();

        protected void Request(IFolderLoader<FOLDER> loader, string title, Action<FOLDER> loadChildren) {
            ++pending;
            loader.OnSuccess += (folder, offline) => {
                --pending;
                if (disposed)
                    return;
                if (offline)
                    IsOffline.Value = true;
                // Children are asked for first, so IsLoading still holds while the folder is handed on.
                loadChildren(folder);
                OnLoadedFolder?.Invoke(folder);
            };
            loader.OnError += result => {
                --pending;
                if (!disposed)
                    OnLoadError?.Invoke(title, result);
            };
            loader.Load();
        }

        public void Dispose() {
            disposed = true;
            OnLoadedFolder = null;
            OnLoadError = null;
        }
    }
}
