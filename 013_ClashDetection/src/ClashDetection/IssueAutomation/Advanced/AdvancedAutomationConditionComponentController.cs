/*
 * Drives one condition row of an advanced automation rule. It holds the current condition value,
 * draws it on a bound view and turns view events into new condition values. A parent creates it
 * with a position index, then calls SetView to bind a view and subscribe to it, Refresh or Clear
 * to replace the value, and ReleaseView to unsubscribe and recycle the view; RefreshView does
 * nothing while no view is bound. Each user edit (condition type, And/Or toggle, search set edit)
 * builds a new value from the old one, redraws and raises OnValueChanged. Add and remove requests
 * are only passed up with the index, and keyboard input goes through a queue that holds a wrapper
 * around the condition type picker.
 */
using aux;
using System;
using System.Collections.Generic;
using Evvirel.Clashes;
using vim;

namespace ClashDetection.IssueAutomation.Advanced
{
    using Marker = vim.Marker;
    public class AdvancedAutomationConditionComponentController : input2.IToggleConsumer
    {
        /// <summary>
        /// Raised only after a user edit has replaced Value and the view has been redrawn; Refresh
        /// and Clear do not raise it.
        /// </summary>
        public event Action OnValueChanged;

        /// <summary>
        /// Both carry this controller's own index, so the parent can insert a condition after it or
        /// remove it.
        /// </summary>
        public event Action<int> OnAddConditionRequested;
        public event Action<int> OnRemoveConditionRequested;

        /// <summary>
        /// Starts as the default condition (SearchsetsContain, Or, no search sets). It is always
        /// replaced with a new struct, never changed field by field.
        /// </summary>
        public SAdvancedAutomationCondition Value { get; private set; } = AdvancedAutomationDefaults.GetConditionData();

        /// <summary>
        /// Fixed at construction. For index 0 the logical view gets false as its first argument and
        /// removal is not offered.
        /// </summary>
        private readonly int index;

        private AdvancedAutomationConditionView view;

        private SearchSetsEditController editController;

        /// <summary>
        /// Bound to the picker in SetView and released in ReleaseView. It is registered in the
        /// queue only once, in the constructor, so it stays registered across view swaps.
        /// </summary>
        private input2.tools.ToggleConsumerWrapper conditionTypePickerConsumer = new input2.tools.ToggleConsumerWrapper();

        private input2.tools.ConsumersQueueAll hotkeysQueue = new input2.tools.ConsumersQueueAll("Advanced Automation Condition Component");

        /// <summary>
        /// Survives Refresh and Clear; only the view's expand button toggles it.
        /// </summary>
        private bool isViewExpanded;
        private bool isViewOnlyMode;
        /// <summary>
        /// Clear does not reset this flag, so it keeps the last value passed to Refresh.
        /// </summary>
        private bool allowAddMoreConditions;

        public AdvancedAutomationConditionComponentController(int index)
        {
            this.index = index;

            hotkeysQueue.Register(conditionTypePickerConsumer);
        }

        /// <summary>
        /// Replaces the value and mode flags and redraws, without raising OnValueChanged.
        /// </summary>
        public void Refresh(SAdvancedAutomationCondition data, bool allowAddMoreConditions, bool isViewOnly)
        {
            Value = data;

            isViewOnlyMode = isViewOnly;
            this.allowAddMoreConditions = allowAddMoreConditions;

            RefreshView();
        }

        /// <summary>
        /// Resets the value and view-only mode only; the expanded state and the add permission stay
        /// as they were.
        /// </summary>
        public void Clear()
        {
            Value = AdvancedAutomationDefaults.GetConditionData();

            isViewOnlyMode = false;

            RefreshView();
        }

        /// <summary>
        /// Needs a non-null editContext, because its edit controller is read here. Handlers are
        /// added on every call, so ReleaseView must run before a different view is bound.
        /// </summary>
        public void SetView(AdvancedAutomationConditionView view, IssueAutomationEditContext editContext)
        {
            this.view = view;
            editController = editContext.SearchSetsEditController;

            conditionTypePickerConsumer.Set(view.conditionTypePicker);
            view.conditionTypePicker.OnUserSelectedItem += ConditionTypePicker_OnUserSelectedItem;

            view.logicalView.OnAndOrToggleClicked += LogicalView_OnAndOrToggleClicked;

            view.OnAddConditionRequested += View_OnAddConditionRequested;
            view.OnEditConditionSearchSetsRequsted += View_OnEditConditionSearchSetsRequsted;
            view.OnRemoveConditionRequested += View_OnRemoveConditionRequested;
            view.OnToggleExpandedView += View_OnToggleExpandedView;

            RefreshView();
        }

        /// <summary>
        /// Unsubscribes exactly the handlers added in SetView. It drops the edit controller and
        /// recycles the view; without a bound view it does nothing.
        /// </summary>
        public void ReleaseView()
        {
            if (view != null)
            {
                conditionTypePickerConsumer.Release();

                view.conditionTypePicker.OnUserSelectedItem -= ConditionTypePicker_OnUserSelectedItem;

                view.logicalView.OnAndOrToggleClicked -= LogicalView_OnAndOrToggleClicked;

                view.OnAddConditionRequested -= View_OnAddConditionRequested;
                view.OnEditConditionSearchSetsRequsted -= View_OnEditConditionSearchSetsRequsted;
                view.OnRemoveConditionRequested -= View_OnRemoveConditionRequested;
                view.OnToggleExpandedView -= View_OnToggleExpandedView;

                editController = null;

                view.Recycle(true);
                view = null;
            }
        }

        public void RefreshView()
        {
            if (view != null)
            {
                // Converts the stored int with FromInt, passing And as the default argument.
                var logicalOp = Value.LogicalOP.FromInt(SLogicalOPEnum.And);
                view.logicalView.Refresh(index > 0, logicalOp, isViewOnlyMode);

                view.conditionTypePicker.RefreshValueView(Value.AdvancedAutomationCondition.FromInt(SAdvancedAutomationConditionEnum.SearchsetsContain));
                view.conditionTypePicker.Interactable = !isViewOnlyMode;

                var selectedSets = Value.SearchSets;
                // Null search sets give a null caption through the null-conditional call;
                // otherwise the names come from HelperV5.GetSearchSetName.
                string selectedSetsCaption = selectedSets?.FormStringGeneric(null, HelperV5.GetSearchSetName);
                string warningCaption = GetWarningCaption(selectedSets);

                // isRemoveAllowed is false for index 0, so the first condition row never shows its
                // own remove button.
                var refreshData = new AdvancedAutomationConditionView.RefreshData
                {
                    isAddAllowed = allowAddMoreConditions,
                    isRemoveAllowed = index > 0,
                    isExpanded = isViewExpanded,
                    isViewOnly = isViewOnlyMode,
                    selectedSetsCaption = selectedSetsCaption,
                    warningCaption = warningCaption
                };
                view.Refresh(refreshData);
            }
        }

        /// <summary>
        /// Both null and empty search set lists count as incomplete; a single set is enough.
        /// </summary>
        public bool CheckIsConditionComplete()
        {
            // No need to check conditionType because it's always has a valid value
            bool isSearchsetsValid = Value.SearchSets != null && Value.SearchSets.Count > 0;
            return isSearchsetsValid;
        }

        /// <summary>
        /// Only the type picker is collapsed; without a view this does nothing.
        /// </summary>
        public void CollapseDropdowns()
        {
            if (view != null)
            {
                view.conditionTypePicker.Expanded = false;
            }
        }

        private string GetWarningCaption(List<SSearchSetRef> selectedSets)
        {
            // Fixed at false and passed to CDStateHelper as its second argument.
            bool showSelectedSearchsetsEvenIfPresentText = false; // Can be used for debugging
            var cachedResult = CDStateHelper.GetAdvancedAutomationSearchsetsWarning(selectedSets, showSelectedSearchsetsEvenIfPresentText);
            return cachedResult;
        }

        #region Listeners

        /// <summary>
        /// Only the condition type changes; the operator and search sets are copied over. The
        /// picker is collapsed before the redraw. This handler is subscribed only while a view is
        /// bound, so view is set here.
        /// </summary>
        private void ConditionTypePicker_OnUserSelectedItem(SAdvancedAutomationConditionEnum conditionType)
        {
            Value = new SAdvancedAutomationCondition
            {
                AdvancedAutomationCondition = (int)conditionType,
                LogicalOP = Value.LogicalOP,
                SearchSets = Value.SearchSets
            };

            view.conditionTypePicker.Expanded = false;

            RefreshView();
            OnValueChanged?.Invoke();
        }

        /// <summary>
        /// Flips Or to And and And to Or. For example, a stored Or is written back as And. Any
        /// other operator value is written back unchanged.
        /// </summary>
        private void LogicalView_OnAndOrToggleClicked()
        {
            var logicalOp = Value.LogicalOP.FromInt(SLogicalOPEnum.And);
            if (logicalOp == SLogicalOPEnum.Or)
            {
                logicalOp = SLogicalOPEnum.And;
            }
            else if (logicalOp == SLogicalOPEnum.And)
            {
                logicalOp = SLogicalOPEnum.Or;
            }

            Value = new SAdvancedAutomationCondition
            {
                AdvancedAutomationCondition = Value.AdvancedAutomationCondition,
                LogicalOP = (int)logicalOp,
                SearchSets = Value.SearchSets
            };

            RefreshView();
            OnValueChanged?.Invoke();
        }

        private void View_OnAddConditionRequested()
        {
            OnAddConditionRequested?.Invoke(index);
        }

        /// <summary>
        /// Offers every loaded search set, with the current selection preselected. The editor is
        /// anchored at the view's edit button and reports back to EditController_OnComplete.
        /// </summary>
        private void View_OnEditConditionSearchSetsRequsted()
        {
            // Current solution - always pass all loaded projects
            vim.Marker.api.SearchSets.GetAllLoaded(out List<MarkerSearchSet> allSets);

            editController.TryOpenEdit(allSets, Value.SearchSets, view.EditBtnTransform, EditController_OnComplete);
        }

        /// <summary>
        /// A cancelled edit changes nothing. On apply, the current Value's sets (not the new
        /// selection) are checked for missing ones. If any are missing, a warning asks for
        /// confirmation: Cancel only redraws, and OK applies the selection.
        /// </summary>
        private void EditController_OnComplete(bool isApplyChanges, List<MarkerSearchSet> selectedSets)
        {
            if (isApplyChanges)
            {
                List<string> missingSetsCaptions = CDStateHelper.GetAdvancedAutomationMissingSearchsetsCaptions(Value.SearchSets);
                if (missingSetsCaptions != null && missingSetsCaptions.Count > 0)
                {
                    string missingSearchsets = missingSetsCaptions.FormString();

                    string confirmationText = string.Format(UserText.IssueAutomation_Advanced_ConfirmRemoveMissingSearchSetsOnEditFormat, missingSearchsets);
                    var interParams = new @async.InterruptionViewParams
                    {
                        iconType = @async.IconTypeEnum.Warning,
                        DecisionTitle1 = UserText.Cancel,
                        DecisionTitle2 = UserText.OK,
                        DecisionReaction1 = RefreshView,
                        DecisionReaction2 = () => ApplyEditResult(selectedSets),
                    };
                    MessageBoxPopup.Instance.ShowMessage(confirmationText, interParams);
                }
                else
                {
                    ApplyEditResult(selectedSets);
                }
            }
        }

        private void ApplyEditResult(List<MarkerSearchSet> selectedSets)
        {
            // A null or empty selection stores null, as the default does, so
            // CheckIsConditionComplete then reports the condition as incomplete.
            List<SSearchSetRef> searchsetRefs = null;
            if (selectedSets != null && selectedSets.Count > 0)
            {
                searchsetRefs = new List<SSearchSetRef>();
                foreach (var markerSet in selectedSets)
                {
                    // Each marker set is turned into a reference that keeps only its GUID and
                    // path.
                    ralveto.Project.Props5.Search.SetRef sRef = Marker.api.SearchSets.GetSetRef(markerSet);
                    var searchsetRef = new SSearchSetRef
                    {
                        GUID = sRef.GUID,
                        path = sRef.Path,
                    };
                    searchsetRefs.Add(searchsetRef);
                }
            }

            Value = new SAdvancedAutomationCondition
            {
                AdvancedAutomationCondition = Value.AdvancedAutomationCondition,
                LogicalOP = Value.LogicalOP,
                SearchSets = searchsetRefs
            };

            RefreshView();
            OnValueChanged?.Invoke();
        }

        private void View_OnRemoveConditionRequested()
        {
            OnRemoveConditionRequested?.Invoke(index);
        }

        /// <summary>
        /// Affects only the label height through RefreshView. Value is unchanged, so OnValueChanged
        /// is not raised.
        /// </summary>
        private void View_OnToggleExpandedView()
        {
            isViewExpanded = !isViewExpanded;

            RefreshView();
        }

        #endregion

        #region input Consume

        /// <summary>
        /// Always active; all input is passed to the hotkeys queue.
        /// </summary>
        public bool IsActive => true;
        public void Consume(input2.IReusableData inputData) => hotkeysQueue.Consume(inputData);
        public void Fill(input2.Input2Log log) => hotkeysQueue.Fill(log);

        #endregion
    }
}
