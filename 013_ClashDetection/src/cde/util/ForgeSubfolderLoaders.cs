using System;
using System.Collections.Generic;
using amazon.lib;
using ralveto;

namespace cde.util {
    /// <summary>
    /// Searches one Forge folder and its subfolders for files whose name contains the text; the
    /// result comes through OnSuccess (files, offline) or OnError. Written from ForgeRootSearchContext.
    /// </summary>
    public class ForgeSubfolderSearchLoader {
        readonly Forge.FolderInfo folder;
        readonly string searchValue;

        public event Action<List<Forge.ItemInfo>, bool> OnSuccess;
        public event Action<ResultInfo> OnError;

        public ForgeSubfolderSearchLoader(Forge.FolderInfo folder, string searchValue) {
            this.folder = folder;
            this.searchValue = searchValue;
        }

        public void Load() {
            ForgeHelper.RequestSearchInSubfolders(folder.id, searchValue, (Project proj, ResultInfo result, Forge.AnswerFolderContents answer) => {
                // A reply for a project that is no longer loaded, or without contents, is an error.
                if (LoadedProject.Instance != proj || answer == null) {
                    OnError?.Invoke(result);
                    return;
                }
                OnSuccess?.Invoke(answer.items, GalleryLoaderHelper.IsResultConsideredOffline(result.res));
            });
        }

        /// <summary>
        /// Dropping all subscribers makes any late reply have no effect.
        /// </summary>
        public void Dispose() {
            OnSuccess = null;
            OnError = null;
        }
    }

    /// <summary>
    /// Fills a folder cache with every subfolder below one Forge folder, level by level, so the
    /// selection checker can walk a file's parents up to a selected folder. Written from
    /// ForgeFolderSearchContext and ForgeSubfoldersSelectionChecker.
    /// </summary>
    public class ForgeSubfoldersCacheLoader {
        readonly string folderId;
        bool disposed;

        public ForgeFoldersCache Cache { get; } = new ForgeFoldersCache();

        public bool WasLoadingStarted { get; private set; }

        public ForgeSubfoldersCacheLoader(string folderId) {
            this.folderId = folderId;
        }

        public void Load() {
            WasLoadingStarted = true;
            LoadContents(folderId);
        }

        void LoadContents(string id) {
            ForgeHelper.RequestFolderInfoAndContents(id, (Project proj, ResultInfo result, Forge.AnswerFolderInfo info, Forge.AnswerFolderContents contents) => {
                if (disposed || LoadedProject.Instance != proj || contents == null)
                    return;

                foreach (var subfolder in contents.folders) {
                    if (subfolder == null || Cache.TryGetValue(subfolder.id, out _))
                        continue;
                    Cache.AddFolder(subfolder);
                    LoadContents(subfolder.id);
                }
            });
        }

        public void Dispose() {
            disposed = true;
            Cache.Clear();
        }
    }
}
