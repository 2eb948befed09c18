/*
 * Finds out asynchronously whether the current Forge folder or one of its ancestors is selected
 * for a multi-operation. The flag starts false. The folder is either given or first loaded by id,
 * then checked itself; only if it is not selected are the top folders loaded and handed, together
 * with it, to a path loader whose refreshes are checked one by one. The first selected ancestor
 * sets the flag and clears the path loader. Load errors are only logged and leave the flag false.
 * Dispose unsubscribes from and releases whichever loaders were created.
 */
using amazon.lib;
using UnityEngine;
using cde.multioperations;
using cde.util;
using System.Collections.Generic;

namespace cde.maingallery
{
    public class ForgeCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        private ForgeTopFoldersLoader topFoldersLoader;
        private ForgeFolderInfoLoader folderLoader;
        private ForgePathLoader pathLoader;
        private IMultiOperationDataProvider dataProvider;
        private Forge.FolderInfo currentFolder;

        /// <summary>
        /// Used when only the id is known: the folder info is fetched first, and
        /// StartResolvingState runs from FolderLoader_OnSuccess.
        /// </summary>
        public ForgeCurrentFolderSelectionChecker(string folderId, IMultiOperationDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            SetIsCurrentFolderInSelectionHierarchy(false);

            StartLoadingFolder(folderId);
        }

        public ForgeCurrentFolderSelectionChecker(Forge.FolderInfo currentFolder, IMultiOperationDataProvider dataProvider)
        {
            this.currentFolder = currentFolder;
            this.dataProvider = dataProvider;
            SetIsCurrentFolderInSelectionHierarchy(false);

            StartResolvingState();
        }

        /// <summary>
        /// Requires currentFolder to be set; a selected current folder settles the answer without
        /// any further loading.
        /// </summary>
        private void StartResolvingState()
        {
            if (CheckFolderSelected(currentFolder))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
                return;
            }

            StartLoadingTopFolders();
        }

        private void StartLoadingFolder(string folderId)
        {
            folderLoader = new ForgeFolderInfoLoader(folderId);
            folderLoader.OnError += FolderLoader_OnError;
            folderLoader.OnSuccess += FolderLoader_OnSuccess;
            folderLoader.Load();
        }

        /// <summary>
        /// The path loader needs the top folders, so path loading starts only in this loader's
        /// completion callback.
        /// </summary>
        private void StartLoadingTopFolders()
        {
            topFoldersLoader = new ForgeTopFoldersLoader();
            topFoldersLoader.Load(HandleTopFoldersLoadDone);
        }

        private void HandleTopFoldersLoadDone(List<Forge.FolderInfo> topFolders)
        {
            StartLoadingPath(topFolders);
        }

        /// <summary>
        /// The path loader is created from the top folders list and started, so each parent it
        /// loads is checked in PathLoader_OnRefresh.
        /// </summary>
        private void StartLoadingPath(List<Forge.FolderInfo> topFolders)
        {
            pathLoader = new ForgePathLoader(currentFolder, topFolders);
            pathLoader.OnRefresh += PathLoader_OnRefresh;
            pathLoader.OnError += PathLoader_OnError;

            pathLoader.StartLoading();
        }

        /// <summary>
        /// Only the first node of PathToTargetFolder is checked on each refresh; an empty path or a
        /// null folder is skipped until the next refresh. Once a selected folder is found the
        /// loader is cleared, since further ancestors cannot change the result.
        /// </summary>
        private void PathLoader_OnRefresh()
        {
            var e = pathLoader.PathToTargetFolder.First;
            if (e == null)
                return;

            var folder = e.Value;
            if (folder == null)
                return;

            if (CheckFolderSelected(folder))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
                pathLoader.Clear();
            }
        }

        private void PathLoader_OnError()
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Forge folder path");
        }

        /// <summary>
        /// isOffline is not used; the loaded folder becomes the current folder and resolution
        /// continues as in the other constructor.
        /// </summary>
        private void FolderLoader_OnSuccess(Forge.FolderInfo folder, bool isOffline)
        {
            currentFolder = folder;
            StartResolvingState();
        }

        private void FolderLoader_OnError(ResultInfo result)
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Forge folder info: " + result.res);
        }

        private bool CheckFolderSelected(Forge.FolderInfo folder)
        {
            var flags = ForgeHelper.GetFolderFlags(folder);
            var multiOpItem = new ForgeFolderMultiOperationItem(folder, flags);
            var isSelected = dataProvider.IsItemSelected(multiOpItem);
            return isSelected;
        }

        public override void Dispose()
        {
            if (topFoldersLoader != null)
            {
                topFoldersLoader.Dispose();
                topFoldersLoader = null;
            }

            if (folderLoader != null)
            {
                folderLoader.OnError -= FolderLoader_OnError;
                folderLoader.OnSuccess -= FolderLoader_OnSuccess;
                folderLoader.Dispose();
                folderLoader = null;
            }

            if (pathLoader != null)
            {
                pathLoader.OnRefresh -= PathLoader_OnRefresh;
                pathLoader.OnError -= PathLoader_OnError;
                pathLoader.Clear();
                pathLoader = null;
            }
        }
    }
}
