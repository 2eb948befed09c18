using System;

namespace cde.maingallery
{
    /// <summary>
    /// Checker for the items shown in the current folder. Once the folder or one of its ancestors
    /// is found among the selected items (the subclasses work that out per service and report it
    /// through SetIsCurrentFolderInSelectionHierarchy), every item inside counts as selected with
    /// it and can't be toggled on its own. Written from its three subclasses and the interface.
    /// </summary>
    public abstract class BaseCurrentFolderSelectionChecker : IMultiOperationSelectionChecker
    {
        public event Action OnRefresh;

        public bool IsCurrentFolderInSelectionHierarchy { get; private set; }

        /// <summary>
        /// A change asks the gallery to query the items again.
        /// </summary>
        protected void SetIsCurrentFolderInSelectionHierarchy(bool value)
        {
            if (IsCurrentFolderInSelectionHierarchy == value)
                return;

            IsCurrentFolderInSelectionHierarchy = value;
            OnRefresh?.Invoke();
        }

        public bool IsSelectable(BoxItemModel model) => true;
        public bool IsSelectable(ProcoreFileModel model) => true;
        public bool IsSelectable(ProcoreFolderModel model) => true;
        public bool IsSelectable(ForgeFileModel model) => true;
        public bool IsSelectable(ForgeFolderModel model) => true;

        public bool IsSelected(BoxItemModel model) => IsCurrentFolderInSelectionHierarchy;
        public bool IsSelected(ProcoreFileModel model) => IsCurrentFolderInSelectionHierarchy;
        public bool IsSelected(ProcoreFolderModel model) => IsCurrentFolderInSelectionHierarchy;
        public bool IsSelected(ForgeFileModel model) => IsCurrentFolderInSelectionHierarchy;
        public bool IsSelected(ForgeFolderModel model) => IsCurrentFolderInSelectionHierarchy;

        public bool IsInteractable(BoxItemModel model) => !IsCurrentFolderInSelectionHierarchy;
        public bool IsInteractable(ProcoreFileModel model) => !IsCurrentFolderInSelectionHierarchy;
        public bool IsInteractable(ProcoreFolderModel model) => !IsCurrentFolderInSelectionHierarchy;
        public bool IsInteractable(ForgeFileModel model) => !IsCurrentFolderInSelectionHierarchy;
        public bool IsInteractable(ForgeFolderModel model) => !IsCurrentFolderInSelectionHierarchy;

        public virtual void Dispose()
        {
        }
    }
}
