/*
 * Builds the chain of ancestor folders above a target folder, requesting one parent at a time.
 * Each loaded parent is prepended, so PathToTargetFolder reads top-down and never contains the
 * target itself. Refresh events fire after every step. The Forge walk stops at a folder with no
 * parent id or one whose id matches a top folder, and the Procore walk stops at a null parent id.
 * A failed step raises OnError and leaves the partial path, while StartLoading clears any earlier
 * state before starting.
 */
using System;
using System.Collections.Generic;
using loader;
using amazon.lib;
using ralveto;

namespace cde.util {
    public class ForgePathLoader {
        public Forge.FolderInfo TargetFolder { get; }
        public LinkedList<Forge.FolderInfo> PathToTargetFolder { get; } = new LinkedList<Forge.FolderInfo>();
        List<Forge.FolderInfo> topFolders;

        public event Action<Forge.FolderInfo> OnRefreshWithData;
        public event Action OnRefresh;
        public event Action OnSuccess;
        public event Action OnError;

        ForgeFolderInfoLoader currentLoader;

        /// <summary>
        /// With topFolders null, only a missing parent id ends the walk.
        /// </summary>
        public ForgePathLoader(Forge.FolderInfo targetFolder, List<Forge.FolderInfo> topFolders) {
            TargetFolder = targetFolder;
            this.topFolders = topFolders;
        }

        public void StartLoading() {
            Clear();
            LoadPath();
        }

        void LoadPath() {
            // A target that is already a stopping point succeeds at once with an empty path.
            if(CheckIsShortcut(TargetFolder)) {
                OnSuccess?.Invoke();
            } else {
                LoadParentFolderInfo(TargetFolder);
            }
        }

        void LoadParentFolderInfo(Forge.FolderInfo folder) {
            currentLoader = new ForgeFolderInfoLoader(folder.parent_folder_id);
            currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
            currentLoader.OnError += HandleParentFolderInfoLoadError;
            currentLoader.Load();
        }

        void HandleParentFolderInfoLoaded(Forge.FolderInfo parentFolder, bool isOffline) {
            // Prepending builds the order top-down. For target T with parent P and grandparent R,
            // where R has no parent, the path goes [P], then [R, P], and success follows.
            PathToTargetFolder.AddFirst(parentFolder);
            OnRefresh?.Invoke();
            OnRefreshWithData?.Invoke(parentFolder);
            if(CheckIsShortcut(parentFolder)) {
                OnSuccess?.Invoke();
                currentLoader = null;
            } else {
                LoadParentFolderInfo(parentFolder);
            }
        }

        void HandleParentFolderInfoLoadError(ResultInfo result) {
            OnError?.Invoke();
            currentLoader = null;
        }

        bool CheckIsShortcut(Forge.FolderInfo folder) {
            // A folder counts as a stopping point when it has no parent id or its id matches any
            // top folder.
            return 
                string.IsNullOrEmpty(folder.parent_folder_id) ||
                (topFolders?.Exists(x => folder.id == x.id) ?? false);
        }

        public void Clear() {
            // Disposing the loader clears its events, so a pending reply no longer reaches this
            // object.
            if(currentLoader != null) {
                currentLoader.Dispose();
                currentLoader = null;
            }
            this.PathToTargetFolder.Clear();
        }
    }

    public class ProcorePathLoader {
        public LinkedList<Procore.Folder> PathToTargetFolder { get; }
        public Procore.Folder TargetFolder { get; }

        public event Action<Procore.Folder> OnRefreshWithData;
        public event Action OnRefresh;
        public event Action OnSuccess;
        public event Action OnError;

        ProcoreFolderLoader currentLoader;

        public ProcorePathLoader(Procore.Folder targetFolder) {
            PathToTargetFolder = new LinkedList<Procore.Folder>();
            TargetFolder = targetFolder;
        }

        public void StartLoading() {
            Clear();
            // A target with no parent succeeds at once with an empty path.
            if(TargetFolder.parent_id == null) {
                OnSuccess?.Invoke();
            } else {
                LoadParentFolderInfo(TargetFolder);
            }
        }

        void LoadParentFolderInfo(Procore.Folder folder) {
            currentLoader = new ProcoreFolderLoader(folder.parent_id);
            currentLoader.OnSuccess += HandleParentFolderInfoLoaded;
            currentLoader.OnError += HandleParentFolderInfoLoadError;
            currentLoader.Load();
        }

        void HandleParentFolderInfoLoaded(Procore.Folder parentFolder, bool isOffline) {
            PathToTargetFolder.AddFirst(parentFolder);
            OnRefresh?.Invoke();
            OnRefreshWithData?.Invoke(parentFolder);
            if(parentFolder.parent_id == null) {
                OnSuccess?.Invoke();
                currentLoader = null;
            } else {
                LoadParentFolderInfo(parentFolder);
            }
        }

        void HandleParentFolderInfoLoadError(ResultInfo result) {
            OnError?.Invoke();
            currentLoader = null;
        }

        public void Clear() {
            if(currentLoader != null) {
                // The handlers are detached explicitly before Dispose, so a pending reply cannot
                // extend the cleared path.
                currentLoader.OnSuccess -= HandleParentFolderInfoLoaded;
                currentLoader.OnError -= HandleParentFolderInfoLoadError;
                currentLoader.Dispose();
                currentLoader = null;
            }
            PathToTargetFolder.Clear();
        }
    }
}
