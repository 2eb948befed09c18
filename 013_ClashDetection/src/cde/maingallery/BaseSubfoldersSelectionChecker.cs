/*
 * Default multi-operation selection checker for listings inside a folder: by default every item is
 * selectable, not selected and interactable, and subclasses override only the overloads for their
 * own model types. The constructor subscribes to the read-only folder cache and re-raises each
 * added folder as OnRefresh, so listeners can query again once more ancestors are known. Dispose
 * removes that subscription; until then the cache keeps a reference to the checker.
 */
using cde.multioperations;
using cde.util;
using System;

namespace cde.maingallery
{
    public class BaseSubfoldersSelectionChecker<CACHE> : IMultiOperationSelectionChecker
        where CACHE : IFoldersCacheReadOnly
    {
        public event Action OnRefresh;
        protected IMultiOperationDataProvider dataProvider;
        protected CACHE subfoldersCache;

        protected BaseSubfoldersSelectionChecker(CACHE subfoldersCache, IMultiOperationDataProvider dataProvider)
        {
            this.subfoldersCache = subfoldersCache;
            this.dataProvider = dataProvider;
            subfoldersCache.OnFolderAdded += SubfoldersCache_OnFolderAdded;
        }

        private void SubfoldersCache_OnFolderAdded()
        {
            OnRefresh?.Invoke();
        }

        public virtual bool IsSelectable(BoxItemModel model) => true;
        public virtual bool IsSelectable(ProcoreFileModel model) => true;
        public virtual bool IsSelectable(ProcoreFolderModel model) => true;
        public virtual bool IsSelectable(ForgeFileModel model) => true;
        public virtual bool IsSelectable(ForgeFolderModel model) => true;

        public virtual bool IsSelected(BoxItemModel model) => false;
        public virtual bool IsSelected(ProcoreFileModel model) => false;
        public virtual bool IsSelected(ProcoreFolderModel model) => false;
        public virtual bool IsSelected(ForgeFileModel model) => false;
        public virtual bool IsSelected(ForgeFolderModel model) => false;

        public virtual bool IsInteractable(BoxItemModel model) => true;
        public virtual bool IsInteractable(ProcoreFileModel model) => true;
        public virtual bool IsInteractable(ProcoreFolderModel model) => true;
        public virtual bool IsInteractable(ForgeFileModel model) => true;
        public virtual bool IsInteractable(ForgeFolderModel model) => true;

        /// <summary>
        /// The Forge override calls this first, so the cache handler is removed before its loader
        /// is disposed.
        /// </summary>
        public virtual void Dispose() =>
            subfoldersCache.OnFolderAdded -= SubfoldersCache_OnFolderAdded;
    }
}
