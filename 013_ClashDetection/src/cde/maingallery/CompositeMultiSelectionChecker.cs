/*
 * Combines several selection checkers into one. An item counts as selected if any inner checker
 * says so, and as selectable or interactable only if every inner checker agrees. An OnRefresh from
 * any inner checker is re-raised as this checker's OnRefresh, so listeners subscribe in one place.
 * Dispose unhooks and disposes every inner checker, so the composite owns the checkers it was
 * given.
 */
using System;
using System.Linq;

namespace cde.maingallery
{
    /// <summary>
    /// Joins checkers (for instance the current folder's and the subfolders'): an item is selected
    /// when one of them says so, selectable and interactable only when all of them agree. With no
    /// checker everything is selectable and interactable and nothing is selected.
    /// </summary>
    public class CompositeMultiSelectionChecker : IMultiOperationSelectionChecker
    {
        public event Action OnRefresh;

        readonly IMultiOperationSelectionChecker[] checkers;

        public CompositeMultiSelectionChecker(params IMultiOperationSelectionChecker[] checkers)
        {
            // Null entries are dropped. With no checkers left, All yields true and Any yields
            // false, so every item is selectable and interactable and none is selected.
            this.checkers = checkers.Where(c => c != null).ToArray();
            foreach (var checker in this.checkers)
                checker.OnRefresh += Checker_OnRefresh;
        }

        private void Checker_OnRefresh()
        {
            OnRefresh?.Invoke();
        }

        /// <summary>
        /// All stops at the first false. For example, with two checkers returning true and false,
        /// the item is not selectable.
        /// </summary>
        public bool IsSelectable(BoxItemModel model) => checkers.All(c => c.IsSelectable(model));
        public bool IsSelectable(ProcoreFileModel model) => checkers.All(c => c.IsSelectable(model));
        public bool IsSelectable(ProcoreFolderModel model) => checkers.All(c => c.IsSelectable(model));
        public bool IsSelectable(ForgeFileModel model) => checkers.All(c => c.IsSelectable(model));
        public bool IsSelectable(ForgeFolderModel model) => checkers.All(c => c.IsSelectable(model));

        /// <summary>
        /// Any stops at the first true. With checkers returning false and true, the item counts as
        /// selected.
        /// </summary>
        public bool IsSelected(BoxItemModel model) => checkers.Any(c => c.IsSelected(model));
        public bool IsSelected(ProcoreFileModel model) => checkers.Any(c => c.IsSelected(model));
        public bool IsSelected(ProcoreFolderModel model) => checkers.Any(c => c.IsSelected(model));
        public bool IsSelected(ForgeFileModel model) => checkers.Any(c => c.IsSelected(model));
        public bool IsSelected(ForgeFolderModel model) => checkers.Any(c => c.IsSelected(model));

        public bool IsInteractable(BoxItemModel model) => checkers.All(c => c.IsInteractable(model));
        public bool IsInteractable(ProcoreFileModel model) => checkers.All(c => c.IsInteractable(model));
        public bool IsInteractable(ProcoreFolderModel model) => checkers.All(c => c.IsInteractable(model));
        public bool IsInteractable(ForgeFileModel model) => checkers.All(c => c.IsInteractable(model));
        public bool IsInteractable(ForgeFolderModel model) => checkers.All(c => c.IsInteractable(model));

        public void Dispose()
        {
            foreach (var checker in checkers)
            {
                // The handler is removed before the checker is disposed, and each inner checker is
                // disposed here, so callers must not dispose them separately.
                checker.OnRefresh -= Checker_OnRefresh;
                checker.Dispose();
            }
        }
    }
}
