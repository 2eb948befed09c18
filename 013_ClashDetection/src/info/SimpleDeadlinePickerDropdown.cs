/*
 * Edits a relative deadline as a number of days, weeks or months, and reports the outcome once,
 * when the dropdown collapses. Refresh must run before expanding. It shows either the single-value
 * tab, seeded from the given date data, or the multiple tab for mixed values. currentResult,
 * currentOffset and currentUnits are shared by the input field, the buttons and the hotkeys. The
 * Expanded setter turns them into an eUserSelectionResult plus either a DerivativeDateData or
 * null. Cancel paths set the result to Cancel before collapsing. Apply, Enter and Escape collapse
 * with whatever result is already stored.
 */
using System;
using System.Collections.Generic;
using static ralveto.Project.Props5.Search;
using aux;
using ui.groups_list;
using ui;
using vim;
using ui6;
using Daltalia.Localization;
using ralveto;
using input2;
using UnityEngine;
using UnityEngine.UI;

namespace info
{
    public class SimpleDeadlinePickerDropdown : Dropdown, IToggleConsumer
    {
        [SerializeField]
        private RectTransform rt;
        [SerializeField]
        private Canvas canvas;

        [Header("Single tab")]
        [SerializeField]
        private RectTransform singleTabHolder;
        [SerializeField]
        private InputField numbersInput;
        [SerializeField]
        private Button clearInputBtn;
        [SerializeField]
        private Button unitsBtn;
        [SerializeField]
        private ZText unitsBtnLabel;

        [Header("Multiple tab")]
        [SerializeField]
        private RectTransform multipleTabHolder;
        [SerializeField]
        private Button resetMultipleBtn;

        [Header("Bottom bar")]
        [SerializeField]
        private Button cancelBtn;
        [SerializeField]
        private Button applyBtn;

        public delegate void DispatchUserSelection(eUserSelectionResult result, Date.DerivativeDateData dateData);
        public event DispatchUserSelection OnUserSelectionDone;

        public enum eUserSelectionResult
        {
            Cancel,
            Apply
        }

        /// <summary>
        /// Together with the digit-only validator, this caps the offset at 999.
        /// </summary>
        private const int MaxInputDigits = 3;

        /// <summary>
        /// Read only when the dropdown collapses, so every collapse path sets it first or keeps its
        /// current value on purpose.
        /// </summary>
        private eUserSelectionResult currentResult;
        /// <summary>
        /// Null means the input is empty. A collapse then reports null data instead of a
        /// DerivativeDateData.
        /// </summary>
        private int? currentOffset;
        private Date.DateDataUnits currentUnits;
        private bool wasInputCanceledByUnitySinceLastEscape;

        public RectTransform RectTransform => rt;

        private void Awake() {
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshUnitsCaption;
            RefreshUnitsCaption();

            numbersInput.characterLimit = MaxInputDigits;
            // Rejects every non-digit keystroke before the text changes.
            numbersInput.onValidateInput = Input_OnValidate;
            numbersInput.onValueChanged.AddListener(Input_OnValueChanged);

            clearInputBtn.onClick.AddListener(ClearInputBtn_OnClick);
            unitsBtn.onClick.AddListener(UnitsBtn_OnClick);
            resetMultipleBtn.onClick.AddListener(ResetMultipleBtn_OnClick);

            cancelBtn.onClick.AddListener(CancelBtn_OnClick);
            applyBtn.onClick.AddListener(ApplyBtn_OnClick);

            InitHotkeys();
        }

        public void Refresh(Date.DerivativeDateData dateData, bool isMultiple = false) {
            if (isMultiple)
                SetMultipleTabActive();
            else
                SetSingleTabActive(dateData);
        }

        public void ForceCancelAndCollapse() {
            currentResult = eUserSelectionResult.Cancel;
            currentOffset = null;
            Expanded = false;
        }

        /// <summary>
        /// Starting as Apply lets a collapse with an empty input report Apply with null data, as
        /// the existing comment notes.
        /// </summary>
        private void SetSingleTabActive(Date.DerivativeDateData dateData) {
            singleTabHolder.gameObject.SetActive(true);
            multipleTabHolder.gameObject.SetActive(false);

            currentResult = eUserSelectionResult.Apply; //to be able to remove date is special scenarios
            currentOffset = dateData?.TimeOffset;
            // Without date data, the offset is null and the units default to Days.
            currentUnits = dateData?.TimeOffsetUnits ?? Date.DateDataUnits.Days;

            var strOffset = dateData?.TimeOffset.ToString();
            // The text is set without notification, so Input_OnValueChanged does not run and
            // currentOffset is assigned directly above.
            numbersInput.SetTextWithoutNotify(strOffset);

            RefreshUnitsCaption();
        }

        private void SetMultipleTabActive() {
            singleTabHolder.gameObject.SetActive(false);
            multipleTabHolder.gameObject.SetActive(true);

            // The multiple tab starts as Cancel, so collapsing from it reports Cancel unless the
            // reset button has switched to the single tab.
            currentResult = eUserSelectionResult.Cancel;
            currentOffset = null;
            currentUnits = Date.DateDataUnits.Days;
        }

        private void RefreshUnitsCaption() {
            unitsBtnLabel.text = GetUnitsCaption(currentUnits);
        }

        private void Input_OnValueChanged(string strValue) {
            // Unity's InputField sets wasCanceled when Escape cancels editing. Saving it here lets
            // HandleEscapeHotkey skip collapsing on that same press.
            wasInputCanceledByUnitySinceLastEscape = numbersInput.wasCanceled;

            if (string.IsNullOrEmpty(strValue)) {
                currentOffset = null;
            }
            else {
                // Parsing only fails on text the validator would not produce. In that case the
                // previous offset is kept.
                if (int.TryParse(strValue, out var value)) {
                    currentOffset = value;
                }
            }

            clearInputBtn.interactable = !string.IsNullOrEmpty(strValue);
        }

        private char Input_OnValidate(string text, int charIndex, char addedChar) {
            if (char.IsDigit(addedChar)) {
                return addedChar;
            }

            // Returning the default char '\0' makes Unity's InputField drop the typed character.
            return default;
        }

        private void UnitsBtn_OnClick() {
            // Cycles Days → Weeks → Months → Days, and any other value falls back to Days.
            if (currentUnits == Date.DateDataUnits.Days) {                
                currentUnits = Date.DateDataUnits.Weeks;
            }
            else if (currentUnits == Date.DateDataUnits.Weeks) {                
                currentUnits = Date.DateDataUnits.Months;
            }
            else {                
                currentUnits = Date.DateDataUnits.Days;
            }
            RefreshUnitsCaption();
        }

        private void ClearInputBtn_OnClick() {
            // Setting text this way raises onValueChanged, which sets currentOffset to null.
            numbersInput.text = string.Empty;
        }

        private void ResetMultipleBtn_OnClick() {
            // Switches to an empty single tab with Days and an Apply result, so applying afterward
            // reports a removal with null data.
            SetSingleTabActive(null);
        }

        private void CancelBtn_OnClick() {
            currentResult = eUserSelectionResult.Cancel;
            currentOffset = null;
            Expanded = false;
        }

        private void ApplyBtn_OnClick() {
            // Leaves currentResult untouched, so what is reported depends on the tab state set by
            // Refresh or by the reset button.
            Expanded = false;
        }

        private string GetUnitsCaption(Date.DateDataUnits units) {
            switch (units) {
                case Date.DateDataUnits.Days: return UserText.Days;
                case Date.DateDataUnits.Weeks: return UserText.Weeks;
                case Date.DateDataUnits.Months: return UserText.Months;
                default: return string.Empty;
            }
        }

        public override bool Expanded
        {
            get => base.Expanded;
            set
            {
                // The old state is captured first, so the open and close actions run only on a
                // real transition and never on repeated sets.
                var wasExpanded = Expanded;

                base.Expanded = value;
                canvas.enabled = value;

                if (!wasExpanded && value) {
                    HelperV5.HackRefreshCanvasPixelPerfect(canvas.gameObject);
                    numbersInput.ActivateInputField();
                }

                if (wasExpanded && !value) {
                    // For example, an offset of 2 with Weeks reports new DerivativeDateData(2,
                    // Weeks), and a null offset reports null.
                    var derivativeData = currentOffset is null ? null : new Date.DerivativeDateData(currentOffset.Value, currentUnits);
                    OnUserSelectionDone?.Invoke(currentResult, derivativeData);
                }
            }
        }

        #region Consumers

        private List<TriggerData> triggers;

        public bool IsActive => Expanded;

        private void InitHotkeys() {
            triggers = new List<TriggerData>();

            triggers.Add(
                new TriggerData(
                    "Esc",
                    HandleEscapeHotkey,
                    new HotKeyConfig(KeyCode.Escape, HotkeyOptions.FullMatch_Blocker_NotLetter)));

            triggers.Add(
                new TriggerData(
                    "Enter",
                    HandleEnterHotkey,
                    new HotKeyConfig(KeyCode.Return, HotkeyOptions.FullMatch_Blocker_NotLetter)));
        }

        /// <summary>
        /// With digits entered, Escape first clears them. On an empty input it collapses, unless
        /// Unity's field just cancelled editing with this same key.
        /// </summary>
        private void HandleEscapeHotkey() {
            if (currentOffset is not null) {
                numbersInput.text = string.Empty;
            }
            else if (!wasInputCanceledByUnitySinceLastEscape) {
                Expanded = false;
            }

            wasInputCanceledByUnitySinceLastEscape = false;
        }

        private void HandleEnterHotkey() {
            Expanded = false;
        }

        public void Consume(IReusableData inputData)
        {
            Strategy.Consume(inputData, triggers);
        }

        public void Fill(Input2Log log)
        {
            TriggerData.Fill(log, triggers);
        }

        #endregion

    }
}
