/*
 * Hosts the popup that edits how issues are created automatically from a clash test, in a simple
 * or an advanced tab. The popup opens either as a plain popup or as a wizard step that reports
 * Back or Finish through a callback. Three evented flags (wizard, advanced tab, view-only) drive
 * captions, which tab is shown, whether controls are interactable and whether Cancel is shown. The
 * shared edit context and the pickers it holds are built once in Awake and passed to both tabs.
 * The popup's own option toggles write straight to the clash test through IssueAutomationHelper
 * and are then re-read from the stored data.
 */
using ClashDetection.GroupingPopupComponents;
using ClashDetection.TestPanel;
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using amazon.lib;
using aux;
using services;
using static Evvirel.Clashes.ClashesAPI;
using Daltalia.Localization;
using vim;
using info;
using input2;

namespace ClashDetection.IssueAutomation
{
    public class IssueAutomationPopup : PopupBase
    {
        public static IssueAutomationPopup Instance => Singleton<IssueAutomationPopup>.Instance;

        /// <summary>
        /// Serialized set of picker and dropdown views that Awake hands to
        /// IssueAutomationEditContext, which both tabs share for their field editors.
        /// </summary>
        [Serializable]
        public class EditorViews
        {
            [SerializeField] public PriorityPickerDropdown priorityPicker;
            [SerializeField] public SimpleDeadlinePickerDropdown deadlinePicker;
            [SerializeField] public ListInfoPickerDropdown assigneePicker;
            [SerializeField] public ListInfoPickerDropdown stampPicker;
            [SerializeField] public ListInfoPickerDropdown watchersPicker;
            [SerializeField] public GUIMarkerEditTags6 tagsPicker;
            [SerializeField] public SimpleSearchSetPickerDropdown searchSetsPicker;
            [SerializeField] public DropdownItemSimple dropdownItemSimple;
            [SerializeField] public DropdownItemMulti dropdownItemMulti;
            [SerializeField] public StampDropdownItem dropdownItemStamp;
        }

        /// <summary>
        /// Outcome passed to the wizard callback: Back when the popup closes through Cancel, Finish
        /// when it closes through OK.
        /// </summary>
        public enum WizardResult
        {
            Back,
            Finish
        }

        protected override GroupingPopupComponents.PopupBaseView baseView
		{
            get { return basePopupView; }
		}

        [SerializeField, Header("Main")] private Text automationTypeHeader = null;
        [SerializeField] private GroupingPopupComponents.PopupBaseView basePopupView = null;
        [SerializeField] private Button switchToOtherTypeButton = null;
        [SerializeField] private Text switchToOtherTypeBtnCaption = null;
        [SerializeField] private Text okBtnCaption = null;
        [SerializeField] private Text cancelBtnCaption = null;

        [Space, SerializeField, Header("Options")] private ui6.ToggleButton6 clashesToSyncRadioAskEachTimeToggle = null;
        [SerializeField] private ui6.ToggleButton6 clashesToSyncRadioAllClashesToggle = null;
        [SerializeField] private ui6.ToggleButton6 addClashNumberToIssueNameToggle = null;

        [Space, SerializeField, Header("Tabs")] private Simple.SimpleAutomationPopupTab simpleTab = null;
        [SerializeField] private Advanced.AdvancedAutomationPopupTab advancedTab = null;


        [Space, SerializeField, Header("Edit")] private EditorViews editorViews = null;
        /// <summary>
        /// Built in Awake from editorViews and shared by both tabs, so it must exist before either
        /// tab's Init runs.
        /// </summary>
        private IssueAutomationEditContext editContext = null;


        /// <summary>
        /// The tab picked by RefreshCurrentTab from isAdvancedTabProp; only this tab is made
        /// visible and is asked to refresh, commit or switch type.
        /// </summary>
        private IIssueAutomationPopupTab currentTab = null;

        private EventedProperty<bool> isWizardProp = new EventedProperty<bool>(false);
        private EventedProperty<bool> isAdvancedTabProp = new EventedProperty<bool>(false);
        private EventedProperty<bool> isViewOnlyProp = new EventedProperty<bool>(false);


        /// <summary>
        /// Set only by ShowAsWizard and cleared after it is invoked, so each wizard show reports at
        /// most one result. Plain popups leave it null and report nothing.
        /// </summary>
        private Action<WizardResult> wizardCallback = null;
        private TestPanel.ClashTestDataWrapper clashTest = null;



        protected override void Awake()
		{
            // The edit context and the tab Init calls come before base.Awake and before the
            // handlers below run, because RefreshCurrentTab refreshes a tab right away and needs
            // it initialized.
            editContext = new IssueAutomationEditContext(editorViews);
            simpleTab.Init(editContext);
            advancedTab.Init(editContext);

            base.Awake();
            LSingleton<LocalizationImpl>.Instance.OnLanguageWasChanged += RefreshLocale;

            switchToOtherTypeButton.onClick.AddListener(SwitchToOtherTypeBtn_OnClick);
            clashesToSyncRadioAllClashesToggle.OnClick.AddListener(SyncAllClashesToggle_OnClick);
            clashesToSyncRadioAskEachTimeToggle.OnClick.AddListener(SyncAskEachTimeToggle_OnClick);
            addClashNumberToIssueNameToggle.OnClick.AddListener(AddClashNumberToggle_OnClick);

            // Each handler is registered with SetHandlerAndRefresh, so the controls are brought in
            // line with the current flag values during Awake. At that point clashTest is still
            // null, and RefreshOptionsState falls back to its defaults.
            isViewOnlyProp.SetHandlerAndRefresh(RefreshControlsViewOnlyMode);
            isWizardProp.SetHandlerAndRefresh(RefreshWizardModeCaptions);
            isAdvancedTabProp.SetHandlerAndRefresh(RefreshCurrentTab);

            // Cancel is shown only when the popup is a wizard or on the advanced tab, and not
            // view-only. For example, a non-wizard simple-tab popup hides Cancel, and Escape then
            // acts as OK through the trigger in GetTriggers.
            var existsWizardOrAdvancedProp = new AnyTrueProps(isWizardProp, isAdvancedTabProp);
            new AllTrueProps(existsWizardOrAdvancedProp, new PropertyNot(isViewOnlyProp)).SetHandlerAndRefresh(RefreshCancelBtnAvailable);
		}



		protected override IGestureHandler GetGestureHandler()
		{
            // Combines the base popup's gesture handling with the advanced tab's, so gestures
            // reach the advanced tab's content as well.
            var gesture = new AdvancedMultiGestureHandler(base.GetGestureHandler(), advancedTab.GestureHandler);
            return gesture;
        }



        /// <summary>
        /// clashTest must be non-null. A previous wizard callback is dropped, so closing this popup
        /// reports no WizardResult.
        /// </summary>
        public void ShowAsPopup([NotNull] ClashTestDataWrapper clashTest, bool isViewOnly)
		{
            this.clashTest = clashTest;
            wizardCallback = null;

            bool shouldBeAdvanced = ! IssueAutomationHelper.IsSimpleAutomation(clashTest);
            // When the tab type is unchanged, the existing tab is refreshed explicitly below. When
            // it changes, the isAdvancedTabProp handler (RefreshCurrentTab) refreshes the newly
            // chosen tab. Either way the new clash test ends up in the tab.
            bool refreshCurrentTab = shouldBeAdvanced == isAdvancedTabProp.Value;

            isWizardProp.Value = false;
            // View-only is assigned before the tab flag so that RefreshCurrentTab, if triggered,
            // reads the new view-only value for RefreshFields.
            isViewOnlyProp.Value = isViewOnly;
            isAdvancedTabProp.Value = shouldBeAdvanced;
            if (refreshCurrentTab)
            {
                currentTab.RefreshFields(clashTest, isViewOnly);
                RefreshOptionsState();
            }

            SetIsActive(true);
        }

        /// <summary>
        /// Same flow as ShowAsPopup, but it switches to wizard captions (Back/Finish) and keeps the
        /// callback until the popup is closed through OK or Cancel.
        /// </summary>
        public void ShowAsWizard([NotNull] ClashTestDataWrapper clashTest, bool isViewOnly, [NotNull] Action<WizardResult> wizardCallback)
		{
            this.clashTest = clashTest;
            this.wizardCallback = wizardCallback;

            bool shouldBeAdvanced = !IssueAutomationHelper.IsSimpleAutomation(clashTest);
            bool refreshCurrentTab = shouldBeAdvanced == isAdvancedTabProp.Value;

            isWizardProp.Value = true;
            isViewOnlyProp.Value = isViewOnly;
            isAdvancedTabProp.Value = shouldBeAdvanced;
            if (refreshCurrentTab)
            {
                currentTab.RefreshFields(clashTest, isViewOnly);
                RefreshOptionsState();
            }

            SetIsActive(true);
        }





        public void Hide()
		{
            SetIsActive(false);
        }

		/// <summary>
		/// Keeps the current tab's visibility in step with the popup's. currentTab is null only
		/// before the tab handler has run.
		/// </summary>
		protected override void SetIsActive(bool value)
		{
            base.SetIsActive(value);
            if (currentTab != null)
			{
                currentTab.Visible = value;
			}
		}






		private void RefreshWizardModeCaptions(bool isWizard)
		{
            cancelBtnCaption.text = isWizard ? UserText.Back : UserText.Cancel;
            okBtnCaption.text = isWizard ? UserText.Finish : UserText.OK;
        }

        private void RefreshCurrentTab(bool isAdvanced)
		{
            // The cast gives the conditional expression a common type, since the two tab fields
            // are different classes.
            IIssueAutomationPopupTab tabToSwitch = isAdvanced ? advancedTab : (IIssueAutomationPopupTab)simpleTab;

            if (currentTab != null)
            {
                currentTab.Visible = false;
            }

            currentTab = tabToSwitch;
            // The newly chosen tab is shown only if the popup itself is active, so switching the
            // tab while the popup is hidden does not show the tab.
            currentTab.Visible = IsActive;
            currentTab.RefreshFields(clashTest, isViewOnlyProp.Value);

            RefreshTypeBasedCaptions(isAdvanced);
            RefreshOptionsState();
        }

        private void RefreshTypeBasedCaptions(bool isAdvanced)
		{
            // The header shows the type in parentheses, for example "(Advanced)". The switch
            // button names the other type.
            automationTypeHeader.text = "(" + (isAdvanced ? UserText.ClashTestInfo_IssueAutomation_TypeAdvanced : UserText.ClashTestInfo_IssueAutomation_TypeSimple) + ")";
            switchToOtherTypeBtnCaption.text = isAdvanced ? UserText.IssueAutomation_SwitchToSimple : UserText.IssueAutomation_SwitchToAdvanced;
        }


        private void RefreshCancelBtnAvailable(bool isAvailable)
		{
            basePopupView.ButtonCancel.gameObject.SetActive(isAvailable);
        }

        /// <summary>
        /// Only the popup's own option toggles and the switch button are locked here; tab fields
        /// get the view-only flag through RefreshFields.
        /// </summary>
        private void RefreshControlsViewOnlyMode(bool isViewOnly)
		{
            var isInteractable = ! isViewOnly;

            addClashNumberToIssueNameToggle.SetInteractable(isInteractable);
            clashesToSyncRadioAskEachTimeToggle.SetInteractable(isInteractable);
            clashesToSyncRadioAllClashesToggle.SetInteractable(isInteractable);
            switchToOtherTypeButton.interactable = isInteractable;
        }

        private void RefreshOptionsState()
		{
            // The defaults apply when any link in the chain is missing. With no clash test loaded,
            // add-clash-number is on, ask-each-time is on and sync-all is off.
            bool isAddClashNum = clashTest?.Data?.Revision?.Customization?.IssueAutomation.IsAddClashNumberToIssueName ?? true;
            bool isSyncAll = clashTest?.Data?.Revision?.Customization?.IssueAutomation.IsSyncAllClashes ?? false;

            addClashNumberToIssueNameToggle.SetState(isAddClashNum);
            // The two sync toggles act as a radio pair: both come from the single stored
            // IsSyncAllClashes value, so exactly one of them is on.
            clashesToSyncRadioAskEachTimeToggle.SetState(!isSyncAll);
            clashesToSyncRadioAllClashesToggle.SetState(isSyncAll);
        }






        /// <summary>
        /// Called when the UI language changes; it re-applies every caption built from UserText,
        /// because those are set once and not rebound.
        /// </summary>
        private void RefreshLocale()
		{
            RefreshWizardModeCaptions(isWizardProp.Value);
            RefreshTypeBasedCaptions(isAdvancedTabProp.Value);
            simpleTab.RefreshLocale();
            advancedTab.RefreshLocale();
        }



        private void AddClashNumberToggle_OnClick()
		{
            // The new value is the inverse of what the toggle currently shows. After a successful
            // write, the toggle state is re-read from the stored automation data.
            var newValue = ! addClashNumberToIssueNameToggle.IsOn.Value;
            var result = IssueAutomationHelper.SetAutomationIsAddClashNumberToIssueName(clashTest, newValue);
            if (result.IsOk)
            {
                RefreshOptionsState();
            }
            else
            {
                Debug.LogErrorFormat("Failed to change is add clash number to issue name for {0} - result {1}", clashTest?.Name, result);
            }
        }

        /// <summary>
        /// Each radio handler writes a fixed value instead of toggling. Clicking the option that is
        /// already selected stores the same value again, and the refresh keeps the pair consistent.
        /// </summary>
        private void SyncAllClashesToggle_OnClick()
        {
            var result = IssueAutomationHelper.SetAutomationIsSyncAllClashes(clashTest, true);
            if (result.IsOk)
            {
                RefreshOptionsState();
            }
            else
            {
                Debug.LogErrorFormat("Failed to set sync all clashes for {0} - result {1}", clashTest?.Name, result);
            }
        }

        private void SyncAskEachTimeToggle_OnClick()
		{
            var result = IssueAutomationHelper.SetAutomationIsSyncAllClashes(clashTest, false);
            if (result.IsOk)
            {
                RefreshOptionsState();
            }
            else
            {
                Debug.LogErrorFormat("Failed to set sync all clashes for {0} - result {1}", clashTest?.Name, result);
            }
        }




        /// <summary>
        /// The tab decides whether a switch can happen, for example by asking the user. The type
        /// changes only if it reports success through the callback.
        /// </summary>
        private void SwitchToOtherTypeBtn_OnClick()
		{
            currentTab.TryPrepareSwitchToOtherType(OnPrepareSwitchToOtherTypeCompleted);
        }

        private void OnPrepareSwitchToOtherTypeCompleted(bool isSuccess)
		{
            if (isSuccess)
            {
                // Flipping the flag runs RefreshCurrentTab through the handler set in Awake. That
                // hides the old tab, shows and refreshes the other one and updates the captions.
                isAdvancedTabProp.Value = !isAdvancedTabProp.Value;
            }
        }



        protected override void OnCloseWithCancelHandler()
        {
            Hide();
            // The callback is cleared after use, so a later close reports nothing until
            // ShowAsWizard sets a new one.
            wizardCallback?.Invoke(WizardResult.Back);
            wizardCallback = null;
        }

        protected override void OnCloseWithOkHandler()
        {
            // In view-only mode there is nothing to save, so the popup closes at once. Otherwise
            // the current tab commits its edits first.
            if (isViewOnlyProp.Value)
		    {
                FinishCloseWithOK();
            }
            else
		    {
                currentTab.TryCommitEditedState(OnTryCommitEditedStateComplete);
            }
        }

        private void OnTryCommitEditedStateComplete(bool isSuccess)
		{
            // On a failed commit the popup stays open with its callback intact, so the user can
            // correct the input and press OK again.
            if (isSuccess)
            {
                FinishCloseWithOK();
            }
		}

        private void FinishCloseWithOK()
		{
            Hide();
            wizardCallback?.Invoke(WizardResult.Finish);
            wizardCallback = null;
        }


        protected override IEnumerable<TriggerData> GetTriggers()
        {
            var result = new List<TriggerData>();
            // Enter triggers OK and Escape triggers Cancel through the base view's buttons.
            result.Add(TriggerData.Generate(baseView.ButtonOk, new HotKeyConfig(KeyCode.Return)));
            result.Add(TriggerData.Generate(baseView.ButtonCancel, new HotKeyConfig(KeyCode.Escape)));

            // On the simple tab, Escape acts as OK when the OK button is visible and interactable.
            // This pairs with Cancel being hidden there outside wizard mode.
            var okByEscape = new TriggerData("Ok by Escape on simple tab", OnCloseWithOkHandler, () => UIHelper.IsVisible(basePopupView.ButtonOk) && basePopupView.ButtonOk.IsInteractable() && !isAdvancedTabProp.Value, new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter));
            result.Add(okByEscape);
            return result;
        }

        /// <summary>
        /// Input goes to the shared edit context first, then to the advanced tab only while it is
        /// active, and last to the base popup.
        /// </summary>
        public override void Consume(IReusableData inputData)
        {
            editContext.Consume(inputData);
            if (advancedTab.IsActive)
            {
                advancedTab.Consume(inputData);
            }
            base.Consume(inputData);
        }

		/// <summary>
		/// Registers the edit context and the advanced tab as extra input consumers for the input
		/// log, matching the consumers used in Consume.
		/// </summary>
		protected override void FillCustomConsumers(Input2Log log)
        {
            editContext.Fill(log);
            advancedTab.Fill(log);
        }
    }
}
