/*
 * Requests the Forge root folders and hands the handler the non-null, supported ones. The handler
 * gets null instead when the answer or its folder list is missing, or when the reply belongs to a
 * project that is no longer loaded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using loader;
using amazon.lib;
using ralveto;
using vim;

namespace cde.util {
    public class ForgeTopFoldersLoader : ILoader<List<Forge.FolderInfo>> {
        Action<List<Forge.FolderInfo>> loadHandler;

        public void Load(Action<List<Forge.FolderInfo>> loadHandler) {
            this.loadHandler = loadHandler;
            ForgeHelper.RequestRootFolders(OnRequestDone);
        }

        public void Dispose() {
            // Dropping the handler makes a reply that arrives later a no-op.
            this.loadHandler = null;
        }

        void OnRequestDone(Project project, ResultInfo result, Forge.AnswerTopFolders answer) {
            if((LoadedProject.Instance == project) &&
                (answer != null) &&
                (answer.folders != null)
            ) {
                List<Forge.FolderInfo> filteredFolders = answer.folders.FindAll(x => x != null && ForgeHelper.IsSupportedFolder(x));
                loadHandler?.Invoke(filteredFolders);
            } else {
                loadHandler?.Invoke(null);
            }
        }
    }
}
