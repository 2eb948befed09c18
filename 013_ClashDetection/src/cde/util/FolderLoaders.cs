/*
 * Asynchronous loaders for one folder from Box, Forge or Procore. Each concrete Load sends a
 * request and routes the reply into the shared HandleLoadFinished. That method raises OnError when
 * the reply belongs to a project other than the one loaded now or carries no folder. Otherwise it
 * raises OnSuccess with an offline flag derived from the result code. Dispose clears both events,
 * so a reply that arrives later reaches no subscriber.
 */
using System;
using System.Collections.Generic;
using amazon.lib;
using loader;
using ralveto;

namespace cde.util {
    public class BoxFolderLoader : FolderLoader<string, Box.Folder> {
        public BoxFolderLoader(Box.ItemShort targetFolder) 
            : base(targetFolder.id) {
        }
        public BoxFolderLoader(string folderId) 
            : base(folderId) {
        }

        public override void Load() {
            // The Box reply callback matches the base HandleLoadFinished signature, so it is
            // passed directly.
            BoxHelper.RequestFolder(
                targetId, 
                HandleLoadFinished
            );
        }
    }

    public abstract class FolderLoader<ID, FOLDER> : IFolderLoader<FOLDER> {
        protected ID targetId;

        public event Action<FOLDER, bool> OnSuccess;
        public event Action<ResultInfo> OnError;

        public FolderLoader(ID targetId) {
            this.targetId = targetId;
        }

        public abstract void Load();

        /// <summary>
        /// A folder that came back with a non-OK result is still reported as success, with
        /// isOffline set to true.
        /// </summary>
        protected void HandleLoadFinished(Project proj, ResultInfo result, FOLDER folder) {
            if (IsError(proj, result, folder)) {
                OnError?.Invoke(result);
            } else {
                OnSuccess?.Invoke(folder, GalleryLoaderHelper.IsResultConsideredOffline(result.res));
            }
        }

        /// <summary>
        /// Compares the reply's project with the loaded project by reference, so a reply that
        /// arrives after a project switch counts as an error.
        /// </summary>
        protected virtual bool IsError(Project proj, ResultInfo result, FOLDER folder) {
            return
                (LoadedProject.Instance != proj) ||
                (folder == null);
        }

        public void Dispose() {
            OnSuccess = null;
            OnError = null;
        }
    }

    //================================================================
    
    public class ForgeFolderData {
        public Forge.FolderInfo Info;
        public List<Forge.FolderInfo> Folders { get; }
        public List<Forge.ItemInfo> Files { get; }

        /// <summary>
        /// Null lists are replaced with empty ones, so callers can enumerate Folders and Files
        /// without null checks.
        /// </summary>
        public ForgeFolderData(Forge.FolderInfo info, List<Forge.FolderInfo> folders, List<Forge.ItemInfo> files) {
            this.Info = info;
            this.Folders = folders;
            this.Files = files;
            if(this.Folders == null) {
                this.Folders = new List<Forge.FolderInfo>();
            }
            if(this.Files == null) {
                this.Files = new List<Forge.ItemInfo>();
            }
        }
    }
    
    public class ForgeFolderDataLoader : FolderLoader<string, ForgeFolderData> {
        public ForgeFolderDataLoader(Forge.FolderInfo targetFolder)
            : base(targetFolder.id) {
        }

        public ForgeFolderDataLoader(string targetId)
            : base(targetId) {
        }

        public override void Load() {
            ForgeHelper.RequestFolderInfoAndContents(
                targetId,
                HandleLoadFinished
            );
        }

        void HandleLoadFinished(Project project, ResultInfo result, Forge.AnswerFolderInfo infoAnswer, Forge.AnswerFolderContents contentAnswer) {
            ForgeFolderData data = null;
            // Data is built only when both answers and the info folder exist; otherwise it stays
            // null, which the base class treats as an error. Unsupported subfolders are filtered
            // out, while items pass through unfiltered.
            if(infoAnswer != null && infoAnswer.folder != null && contentAnswer != null) {
                var supportedFolders = contentAnswer.folders?.FindAll(x => ForgeHelper.IsSupportedFolder(x));
                data = new ForgeFolderData(infoAnswer.folder, supportedFolders, contentAnswer.items);
            }
            HandleLoadFinished(project, result, data);
        }
    }

    public class ForgeFolderInfoLoader : FolderLoader<string, Forge.FolderInfo> {
        public ForgeFolderInfoLoader(string targetId)
            : base(targetId) {
        }

        public override void Load() {
            ForgeHelper.RequestFolderInfo(
                targetId,
                HandleLoadFinished
            );
        }

        protected override bool IsError(Project proj, ResultInfo result, Forge.FolderInfo folder) {
            // Besides the base checks, a folder that is not supported also counts as an error.
            return base.IsError(proj, result, folder) ||
                (folder != null && !ForgeHelper.IsSupportedFolder(folder));
        }

        void HandleLoadFinished(Project project, ResultInfo result, Forge.AnswerFolderInfo answer) {
            // A null answer becomes a null folder, which the base check reports as an error.
            HandleLoadFinished(project, result, answer?.folder);
        }
    }

    
    /// <summary>
    /// Procore folder ids are nullable longs.
    /// </summary>
    public class ProcoreFolderLoader : FolderLoader<long?, Procore.Folder> {
        public ProcoreFolderLoader(Procore.Folder targetFolder) 
            : base(targetFolder.id) {
        }

        public ProcoreFolderLoader(long? targetId)
            : base(targetId) {
        }

        public override void Load() {
            ProcoreHelper.RequestFolder(
                targetId, 
                HandleLoadFinished
            );
        }
    }
}
