/*
 * Holds at most one active multi-item operation and exposes its state to the views. Starting an
 * operation replaces the current one, and committing or aborting clears it. Every replacement
 * moves the top-toolbar handler connection from the old operation to the new one and raises
 * OnCurrentOperationChanged. Queries about the type, selection and item states return neutral
 * values when no operation is active.
 */
using aux;
using System;

namespace cde.multioperations
{
    public class MultiOperationsController : IMultiOperationDataProvider, IMultiOperationsAPI
    {
        /// <summary>
        /// Null when no operation is running; all queries below check for this.
        /// </summary>
        private BaseMultiOperationContext currentOperation;
        public event Action OnCurrentOperationChanged;

        #region multi operation data
        public MultiOperationType CurrentOperationType
        {
            get
            {
                if (currentOperation != null)
                {
                    return currentOperation.MultiOperationType;
                }

                return MultiOperationType.None;
            }
        }

        /// <summary>
        /// False when no operation is active.
        /// </summary>
        public bool CurrentOperationAffectsCDEItemFlags => currentOperation != null && currentOperation.IsAffectCDEItemFlags;

        #endregion

        #region multi operation controls

        /// <summary>
        /// Commits, then clears the operation, which disconnects its toolbar handler and notifies
        /// listeners. Does nothing if no operation is active.
        /// </summary>
        public void TryCommitCurrentOperation()
        {
            if (currentOperation != null)
            {
                currentOperation.Commit();
                SetCurrentOperation(null);
            }
        }

        /// <summary>
        /// Lets the operation react before it is dropped; unlike commit, nothing is applied.
        /// </summary>
        public void TryAbortCurrentOperation()
        {
            if (currentOperation != null)
            {
                currentOperation.OnBeforeAbort();
                SetCurrentOperation(null);
            }
        }
        #endregion

        #region start multi operation
        /// <summary>
        /// Each Start method replaces any running operation directly, without calling Commit or
        /// OnBeforeAbort on the old one.
        /// </summary>
        public void StartAttachOperation(MarkerComponent markerComponent, Markers2.eGoBackToChatModes lastView)
        {
            SetCurrentOperation(new AttachMultiOperationContext(markerComponent, lastView));
        }

        public void StartMAOOperation()
        {
            SetCurrentOperation(new MAOMultiOperationContext());
        }

        public void StartExportOperation()
        {
            SetCurrentOperation(new ExportMultiOperationContext());
        }

        public void StartToSheet2DOperation(vim.StatActionType stat, ralveto.Project.Sheet targetSheet = null, System.Collections.Generic.List<string> targetPath = null)
        {
            // The statistic is recorded before the operation is created, so it is counted even if
            // the operation is later aborted.
            Statistics.AddStat(stat, null);
            SetCurrentOperation(new ToSheet2DMultiOperationContext(targetSheet, targetPath));
        }


        #endregion

        #region CDE Docs
        /// <summary>
        /// Returns false when no operation is active or when the operation refuses the change.
        /// </summary>
        public bool TrySetItemSelection(BaseMultiOperationItem item, bool needsToBeSelected)
        {
            return (currentOperation != null && currentOperation.SetItemSelection(item, needsToBeSelected));
        }

        public bool IsItemSelected(BaseMultiOperationItem item) => (currentOperation != null && currentOperation.IsItemSelected(item));

        public bool IsItemSelectable(BaseMultiOperationItem item) => (currentOperation != null && currentOperation.IsItemSelectable(item));

        public bool IsItemInteractable(BaseMultiOperationItem item) => (currentOperation != null && currentOperation.IsItemInteractable(item));
        #endregion

        #region common view data
        public string GetCurrentSelectionText()
        {
            if (currentOperation != null)
            {
                return currentOperation.GetCurrentSelectionText();
            }

            return string.Empty;
        }

        /// <summary>
        /// Having no operation counts as an empty selection.
        /// </summary>
        public bool CheckCurrentSelectionIsEmpty() => (currentOperation == null || currentOperation.CheckSelectionIsEmpty());
        #endregion

        /// <summary>
        /// Connects the toolbar handler while the gallery is shown and disconnects it when hidden.
        /// SetCurrentOperation always connects a new operation, whatever the gallery's visibility.
        /// </summary>
        public void HandleGalleryVisibilityChanged(bool visible)
        {
            if (currentOperation == null)
            {
                return;
            }
            if (visible)
            {
                Singleton<SuperTopToolbar>.Instance.ConnectHandler(currentOperation.SuperTopToolbarConnection);
            }
            else
            {
                Singleton<SuperTopToolbar>.Instance.DisconnectHandler(currentOperation.SuperTopToolbarConnection);
            }
        }

        /// <summary>
        /// Disconnects the old handler before reassigning, so the old operation's toolbar
        /// connection does not stay attached. The change event fires on every call, including when
        /// clearing to null.
        /// </summary>
        private void SetCurrentOperation(BaseMultiOperationContext newValue)
        {
            if (currentOperation != null)
            {
                Singleton<SuperTopToolbar>.Instance.DisconnectHandler(currentOperation.SuperTopToolbarConnection);
            }

            currentOperation = newValue;

            if (currentOperation != null)
            {
                Singleton<SuperTopToolbar>.Instance.ConnectHandler(currentOperation.SuperTopToolbarConnection);
            }

            OnCurrentOperationChanged?.Invoke();
        }

    }
}
