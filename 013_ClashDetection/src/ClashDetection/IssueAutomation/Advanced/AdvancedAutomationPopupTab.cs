/*
 * The advanced automation tab of the issue automation popup has three parts: default issue values,
 * a list of conditional rules, and a default action shown with the "otherwise" label. Init builds
 * a controller for each part over the serialized views and wires their change events.
 * RefreshFields loads a clash test's automation into them and clears the edited flag. The change
 * handlers keep the default values, the rules' defaults and the default action in step, and mark
 * the tab as edited. Committing writes the rules, the default action type and the default values
 * through IssueAutomationHelper. Switching to simple automation asks for confirmation first, then
 * copies the default values over.
 */
using amazon;
using amazon.lib;
using @async;
using aux;
using ClashDetection.IssueAutomation;
using ClashDetection.IssueAutomation.Advanced.CreateIssueComponent;
using ClashDetection.IssueAutomation.Advanced.DragNDrop;
using Evvirel;
using Evvirel.Clashes;
using System;
using UnityEngine;
using UnityEngine.UI;
using input2;

namespace ClashDetection.IssueAutomation.Advanced {
    public class AdvancedAutomationPopupTab : MonoBehaviour, IIssueAutomationPopupTab, IToggleConsumer {
        /// <summary>
        /// PlayerPrefs key that stores whether to show the filter hint after a commit; a missing
        /// key counts as "notify".
        /// </summary>
        const string NotifyAboutFilterPrefsKey = "CD_Automation_NotifyAboutFilter";

        [SerializeField] GameObject holder = default;
        [SerializeField] LayoutElement holderLayoutElement = default;
        [SerializeField] VerticalLayoutGroup defaultIssueValuesBoxLayout = default;
        [SerializeField] CreateIssueActionView defaultIssueValuesView = default;
        [SerializeField] Button addConditionBtn = default;

        [SerializeField] VerticalLayoutGroup defaultActionExternalLayout = default;
        [SerializeField] AdvancedAutomationActionView defaultActionView = default;

        [SerializeField] ScrollRect mainScroll = default;
        [SerializeField] AdvancedAutomationRuleView rulePrefab = default;
        [SerializeField] RectTransform rulesContainer = default;

        [SerializeField] AdvancedAutomationDragPhantom dragPhantom = default;
        [SerializeField] AdvancedAutomationDropPhantom dropPhantom = default;

        ToggleableGestureHandler gestureHandler;

        CreateIssueComponentController defaultIssueValuesController;
        AdvancedAutomationRuleListController ruleListController;
        AdvancedAutomationActionComponentController defaultActionController;

        IssueAutomationEditContext editContext;
        TestPanel.ClashTestDataWrapper clashTest;
        bool isViewOnlyMode;
        bool hasEditedState;

        #region IIssueAutomationPopupTab implementation

        /// <summary>
        /// The gesture handler is toggled with the holder on every set, so this needs Init to have
        /// run first. The scroll is reset only on a change from hidden to visible.
        /// </summary>
        public bool Visible {
            get { return holder.activeSelf; }
            set {
                bool oldValue = Visible;
                holder.SetActive(value);
                gestureHandler.IsActive = value;
                if(value != oldValue) {
                    if(value) {
                        // Reset scroll position to top
                        mainScroll.verticalNormalizedPosition = 1f;
                    }
                }
            }
        }

        public IAdvancedGestureHandler GestureHandler => gestureHandler;

        /// <summary>
        /// Must run once before any other member is used, because they rely on the controllers and
        /// gesture handler created here.
        /// </summary>
        public void Init(IssueAutomationEditContext editContext) {
            this.editContext = editContext;

            float availableWidth;

            // Each sub-view gets the holder's preferred width minus the horizontal padding of its
            // own surrounding box.
            availableWidth = holderLayoutElement.preferredWidth - defaultIssueValuesBoxLayout.padding.horizontal;
            defaultIssueValuesView.SetTotalAvailableWidth(availableWidth);

            availableWidth = holderLayoutElement.preferredWidth - defaultActionExternalLayout.padding.horizontal;
            defaultActionView.SetTotalAvailableWidth(availableWidth);

            defaultIssueValuesController = new CreateIssueComponentController();
            defaultIssueValuesController.SetView(defaultIssueValuesView, editContext);

            DragNDropContext dragNDropContext = new DragNDropContext() {
                dragPhantom = dragPhantom,
                dropPhantom = dropPhantom,
                mainScroll = mainScroll,
                itemsContainer = rulesContainer
            };
            ruleListController = new AdvancedAutomationRuleListController(
                rulePrefab, rulesContainer, editContext, dragNDropContext, addConditionBtn,
                holderLayoutElement.preferredWidth);
            // Wrapping the rule list's handler lets Visible switch rule gestures off while the tab
            // is hidden.
            this.gestureHandler = new ToggleableGestureHandler(ruleListController.GestureHandler);

            defaultActionController = new AdvancedAutomationActionComponentController();
            defaultActionController.SetView(defaultActionView, editContext);

            defaultIssueValuesController.OnValueChanged += DefaultIssueValuesController_OnValueChanged;
            defaultActionController.OnValueChanged += DefaultActionController_OnValueChanged;
            ruleListController.OnRuleListChanged += RuleListController_OnRuleChanged;

            mainScroll.onValueChanged.AddListener(MainScrollView_OnPositionChanged);

            InitHotkeys();
        }

        public void RefreshFields(TestPanel.ClashTestDataWrapper clashTest, bool isViewOnly) {
            this.clashTest = clashTest;
            this.isViewOnlyMode = isViewOnly;
            hasEditedState = false;

            // clashTest or any link in the chain may be null; automation is then null, and the
            // default values fall back to a new, empty create-issue value.
            SClashesTestIssueAutomation? automation = clashTest?.Data?.Revision?.Customization?.IssueAutomation;
            SAdvancedAutomationData advancedAutomation = automation?.AdvancedAutomationData;
            SAdvancedAutomationActionCreateIssue createIssueData = automation.HasValue 
                ? IssueAutomationHelper.GetCreateIssueActionBySimpleAutomation(automation.Value) 
                : new SAdvancedAutomationActionCreateIssue();

            // The default values get no defaults of their own, because they are the source of
            // defaults for the rules and the default action.
            defaultIssueValuesController.Refresh(createIssueData, defaultData: null, isViewOnly);
            ruleListController.Refresh(advancedAutomation?.AdvancedAutomationRules, createIssueData, isViewOnly);

            SAdvancedAutomationAction defaultActionData;
            // Without advanced data, the default action creates an issue. Otherwise the stored int
            // Action goes through EnumUtil.FromInt with CREATE_ISSUE as its second argument, and
            // only a CREATE_ISSUE result gives a create-issue action.
            if(advancedAutomation == null) {
                defaultActionData = AdvancedAutomationDefaults.GetCreateIssueActionData(createIssueData);
            } else if(EnumUtil.FromInt(
                    advancedAutomation.Action, SAdvancedAutomationDefaultActionType.CREATE_ISSUE) == SAdvancedAutomationDefaultActionType.CREATE_ISSUE) {
                defaultActionData = AdvancedAutomationDefaults.GetCreateIssueActionData(createIssueData);
            } else {
                defaultActionData = AdvancedAutomationDefaults.GetEmptyActionData();
            }

            defaultActionController.Refresh(defaultActionData, createIssueData, isViewOnly, AdvancedAutomationActionComponentController.Role.DefaultAction);
            // The default action is shown only when at least one rule exists.
            defaultActionView.Visible = !ruleListController.IsEmpty;
        }

        public void RefreshLocale() {
            defaultIssueValuesController.RefreshLocale();
            ruleListController.RefreshLocale();
            defaultActionController.RefreshView();
        }

        /// <summary>
        /// Reports true without writing when in view-only mode or when nothing was edited. Reports
        /// false, with a warning, when any rule condition is incomplete. Otherwise the result of
        /// the commit is reported.
        /// </summary>
        public void TryCommitEditedState(Action<bool> callback) {
            if(isViewOnlyMode || !hasEditedState) {
                callback?.Invoke(true);
                return;
            }

            bool allConditionsComplete = this.CheckAllConditionsAreComplete();
            if(!allConditionsComplete) {
                Trace.Warning(UserText.IssueAutomation_CantApplyAdvanced_ConditionsIncomplete);
                callback?.Invoke(false);
                return;
            }

            TryCommitCurrentAdvancedAutomationValue(callback);
        }

        /// <summary>
        /// View-only mode switches at once. Otherwise a warning dialog asks for confirmation: OK
        /// commits the default values to simple automation and reports that result, and Cancel
        /// reports false.
        /// </summary>
        public void TryPrepareSwitchToOtherType(Action<bool> callback) {
            if(isViewOnlyMode) {
                callback?.Invoke(true);
                return;
            }

            Action<bool> wrappedCallback = isConfirmed => {
                if(isConfirmed) {
                    TryCommitDefaultValuesToSimpleAutomation(callback);
                } else {
                    callback?.Invoke(false);
                }
            };

            ShowRulesLostOnSwitchToSimpleAutomationWarning(wrappedCallback);
        }

        #endregion IIssueAutomationPopupTab implementation

        private void TryCommitCurrentAdvancedAutomationValue(Action<bool> callback) {
            // Only the default action's type is stored here; its issue fields are taken from
            // defaultIssueValuesController.Value, which is passed separately.
            SAdvancedAutomationDefaultActionType actionType = 
                defaultActionController.Value.CreateIssue == null
                ? SAdvancedAutomationDefaultActionType.NONE
                : SAdvancedAutomationDefaultActionType.CREATE_ISSUE;

            SAdvancedAutomationData data = new SAdvancedAutomationData() {
                Action = (int)actionType,
                AdvancedAutomationRules = ruleListController.CollectRuleValues()
            };
            ResultInfo result = IssueAutomationHelper.SetAdvancedAutomationData(clashTest, data, defaultIssueValuesController.Value);
            
            // The callback runs before the filter hint or error box is shown, whichever applies.
            callback?.Invoke(result.IsOk);
            if(result.IsOk) {
                TryNotifyAboutFilter();
            } else {
                MessageBoxPopup.Instance.ShowError(string.Format("Failed to set advanced automation data: {0}", result.ToString()));
            }
        }

        private void TryNotifyAboutFilter() {
            // The hint appears after each successful commit until the user picks "don't notify", a
            // choice that persists through IsNotifyAboutFilter.
            if(!IsNotifyAboutFilter)
                return;

            string filterName = UserText.Filters_AdvancedAutomation;
            string messageText = string.Format(UserText.IssueAutomation_Advanced_FiltersHintFormat, filterName);

            InterruptionViewParams ivParams = new InterruptionViewParams {
                iconType = IconTypeEnum.Information,
                DecisionTitle1 = UserText.DontNotify,
                DecisionTitle2 = UserText.OK,
                DecisionReaction1 = () => {
                    IsNotifyAboutFilter = false;
                },
                DecisionReaction2 = () => { }
            };

            MessageBoxPopup.Instance.ShowMessage(messageText, ivParams);
        }

        private bool IsNotifyAboutFilter {
            // The default of 1 means a user who never chose anything gets notified.
            get => PlayerPrefs.GetInt(NotifyAboutFilterPrefsKey, 1) != 0;
            set => PlayerPrefs.SetInt(NotifyAboutFilterPrefsKey, value ? 1 : 0);
        }

        private void ShowRulesLostOnSwitchToSimpleAutomationWarning(Action<bool> callback) {
            string warningMsg = UserText.IssueAutomation_Advanced_WarningLoseAdvancedRulesWhenSwitchToSimple;

            InterruptionViewParams ivParams = new InterruptionViewParams {
                iconType = IconTypeEnum.Information,
                DecisionTitle1 = UserText.OK,
                DecisionTitle2 = UserText.Cancel,
                DecisionReaction1 = () => callback?.Invoke(true),
                DecisionReaction2 = () => callback?.Invoke(false)
            };

            MessageBoxPopup.Instance.ShowMessage(warningMsg, ivParams);
        }

        private void TryCommitDefaultValuesToSimpleAutomation(Action<bool> callback) {
            ResultInfo result = IssueAutomationHelper.SetSimpleAutomationByAdvancedDefaults(
                this.clashTest, defaultIssueValuesController.Value);

            if(!result.IsOk) {
                MessageBoxPopup.Instance.ShowError(string.Format("Failed to set simple automation values from default advanced automation values: {0}", result.ToString()));
            }

            callback?.Invoke(result.IsOk);
        }

        private void MainScrollView_OnPositionChanged(Vector2 position) {
            // Skipped while VRManager.VRForced is set or the tab is hidden. Otherwise dropdowns in
            // the edit context, the rules and the default action are all closed on any scroll
            // movement.
            if(!VRManager.VRForced && IsActive) {
                editContext.CollapseDropdowns(); // hack: close dropdowns when user scrolls the main scroll view
                ruleListController.CollapseDropdowns();
                defaultActionController.CollapseDropdowns();
            }
        }

        /// <summary>
        /// New default values become the rules' defaults. If the default action creates an issue,
        /// its issue data is replaced with the same values so the two stay identical; an empty
        /// default action is left unchanged.
        /// </summary>
        private void DefaultIssueValuesController_OnValueChanged() {
            hasEditedState = true;
            SAdvancedAutomationActionCreateIssue defaultValue = defaultIssueValuesController.Value;
            ruleListController.RefreshDefaultIssueData(defaultValue);

            SAdvancedAutomationAction currentActionValue = defaultActionController.Value;
            if(currentActionValue.CreateIssue != null) {
                currentActionValue = new SAdvancedAutomationAction { CreateIssue = defaultValue };
                defaultActionController.Refresh(
                    currentActionValue, defaultIssueData: null, isViewOnlyMode, AdvancedAutomationActionComponentController.Role.DefaultAction);
            }
        }

        /// <summary>
        /// The reverse direction: edits to the default action's issue fields are copied into the
        /// default values view and into the rules' defaults. Choosing an empty action changes
        /// neither.
        /// </summary>
        private void DefaultActionController_OnValueChanged() {
            hasEditedState = true;
            if(defaultActionController.Value.CreateIssue != null) {
                SAdvancedAutomationActionCreateIssue defaultIssueData = defaultActionController.Value.CreateIssue;
                defaultIssueValuesController.Refresh(defaultIssueData, defaultData: null, isViewOnlyMode);
                ruleListController.RefreshDefaultIssueData(defaultIssueData);
            }
        }

        /// <summary>
        /// When the last rule is removed, the default action is hidden and reset to a create-issue
        /// action built from the current default values.
        /// </summary>
        private void RuleListController_OnRuleChanged() {
            hasEditedState = true;
            defaultActionView.Visible = !ruleListController.IsEmpty;
            if(ruleListController.IsEmpty) {
                SAdvancedAutomationActionCreateIssue createIssueValue = defaultIssueValuesController.Value;
                SAdvancedAutomationAction defaultActionValue = AdvancedAutomationDefaults.GetCreateIssueActionData(createIssueValue);
                defaultActionController.Refresh(
                    defaultActionValue, createIssueValue, isViewOnlyMode, AdvancedAutomationActionComponentController.Role.DefaultAction);
            }
        }

        private bool CheckAllConditionsAreComplete() {
            return ruleListController.CheckAllConditionsAreComplete();
        }

        #region IToggleConsumer implementation

        /// <summary>
        /// Active exactly while the tab is visible.
        /// </summary>
        public bool IsActive => Visible;

        void InitHotkeys() {
        }

        public void Consume(IReusableData inputData) {
            // Rules receive input before the default action.
            ruleListController.Consume(inputData);
            defaultActionController.Consume(inputData);
        }

        public void Fill(Input2Log log) {
            ruleListController.Fill(log);
            defaultActionController.Fill(log);
        }

        #endregion IToggleConsumer implementation

        /// <summary>
        /// Bundles the drag and drop phantoms, the main scroll and the rules container for the rule
        /// list controller's drag and drop.
        /// </summary>
        public class DragNDropContext {
            public AdvancedAutomationDragPhantom dragPhantom;
            public AdvancedAutomationDropPhantom dropPhantom;
            public ScrollRect mainScroll;
            public RectTransform itemsContainer;
        }
    }
}
