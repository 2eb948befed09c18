/*
 * Works out whether the current Procore folder or one of its ancestors is selected for a
 * multi-operation. The constructor checks the folder itself and, if it is not selected, starts a
 * path loader whose refreshes are checked one by one; the first selected ancestor sets the flag
 * and clears the loader. Path load errors are only logged, leaving the flag false.
 */
using amazon.lib;
using UnityEngine;
using cde.multioperations;
using cde.util;

namespace cde.maingallery
{
    public class ProcoreCurrentFolderSelectionChecker : BaseCurrentFolderSelectionChecker
    {
        private ProcorePathLoader pathLoader;
        private IMultiOperationDataProvider dataProvider;

        public ProcoreCurrentFolderSelectionChecker(Procore.Folder currentFolder, IMultiOperationDataProvider dataProvider)
        {
            this.dataProvider = dataProvider;
            pathLoader = new ProcorePathLoader(currentFolder);
            // Handlers are attached before anything runs so that no refresh from StartLoading is
            // missed. The loader is cleared before use and is not started at all when the current
            // folder is already selected.
            pathLoader.OnRefresh += PathLoader_OnRefresh;
            pathLoader.OnError += PathLoader_OnError;

            pathLoader.Clear();
            SetIsCurrentFolderInSelectionHierarchy(false);

            if (CheckFolderSelected(currentFolder))
            {
                SetIsCurrentFolderInSelectionHierarchy(true);
                return;
            }

            pathLoader.StartLoading();
        }

        public override void Dispose()
        {
            pathLoader.OnRefresh -= PathLoader_OnRefresh;
            pathLoader.OnError -= PathLoader_OnError;
            pathLoader.Clear();
        }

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

        private bool CheckFolderSelected(Procore.Folder folder)
        {
            var flags = ProcoreHelper.GetFolderFlags(folder);
            var multiOpItem = new ProcoreFolderMultiOperationItem(folder, flags);
            var isSelected = dataProvider.IsItemSelected(multiOpItem);
            return isSelected;
        }

        private void PathLoader_OnError()
        {
            Debug.LogError("MultiOp Hierarchy Selection Checker - failed to load Procore folder path");
        }
    }
}
