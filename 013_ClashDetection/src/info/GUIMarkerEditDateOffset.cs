/*
 * Edits a relative date offset made of a number of at most three digits and a unit shown as
 * months, weeks or days. A caller passes the starting value and a completion callback through
 * Refresh. Typing, clicking outside the field or changing the unit rebuilds Value from the text
 * and the unit. Done and ForceClose pass that Value back, and Restore passes null. Clear drops the
 * callback, so clicks after it reach nobody.
 */
using aux;
using Date;
using System;
using iGUI;
using input2;
using UnityEngine;
using Daltalia.Localization;

namespace info
{
    [RequireComponent(typeof(iGUIElement))]
    public class GUIMarkerEditDateOffset : MonoBehaviour, iEditInfo, IToggleVisibilty, IToggleConsumer, IConsumer, IRefreshableBy<GUIMarkerEditDateOffset.RefreshData>, IClearable
    {
        [SerializeField]
        private iGUIElement container;
        [SerializeField]
        private ui.common.Element doneButton;
        [SerializeField]
        private ui.common.Element restoreButton;
        [SerializeField]
        private ui.text.OnelineField numberInput;
        [SerializeField]
        private ui.common.Element unitsButton;

        private const int MaxInputDigits = 3;

        /// <summary>
        /// Holds the offset to report on Done; it is null whenever the field is empty or does not
        /// parse.
        /// </summary>
        private DerivativeDateData Value;
        private DateDataUnits currentUnits;

        private event Action<DerivativeDateData> OnDone;

        public bool IsOpen()
        {
            return container.enabled;
        }

        private void Awake()
        {
            // The units button title comes from localized text, so it is relabelled when the
            // language changes.
            LocalizationImpl.Instance.OnLanguageWasChanged += RefreshLocale;

            numberInput.ShouldChangeValue += Input_ShouldChangeValue;
            numberInput.valueChangeCallback += Input_ValueChangeCallback;
            // Clicking outside the field also rebuilds Value from the current text and unit.
            numberInput.OnExternalClick += RefreshValueFromComponents;

            unitsButton.clickCallback += UnitsButton_clickCallback;
            doneButton.clickCallback += OnDoneClicked;
            restoreButton.clickCallback += OnRestoreClicked;
        }

        bool IToggleConsumer.IsActive => false;
        void IConsumer.Consume(IReusableData inputData)
        { }
        void IConsumer.Fill(Input2Log log)
        { }

        public struct RefreshData
        {
            public DerivativeDateData dateData;
            public bool canSelectNone;
            public Action<DerivativeDateData> OnReturn;
        }

        void IRefreshableBy<RefreshData>.Refresh(RefreshData data)
        {
            // Assigning replaces any earlier callback rather than adding to it.
            OnDone = data.OnReturn;
            restoreButton.setEnabled(data.canSelectNone);

            DerivativeDateData value = data.dateData;
            // A null value leaves the field null and falls back to Days for the unit.
            numberInput.Value = value?.TimeOffset.ToString();
            currentUnits = value?.TimeOffsetUnits ?? DateDataUnits.Days;
            RefreshUnitsLabels();
            // Value is set last, so it ends up as the caller's object even if setting the field
            // above triggered a rebuild from the components.
            Value = value;
        }

        void IClearable.Clear()
        {
            numberInput.Value = string.Empty;
            currentUnits = DateDataUnits.Days;
            RefreshUnitsLabels();
            Value = null;
            OnDone = null;
        }

        public void ToggleVisible(bool visible)
        {
            container.enabled = visible;
        }

        public void ForceClose()
        {
            OnDoneClicked();
        }

        private void RefreshLocale()
        {
            RefreshUnitsLabels();
        }

        private void OnRestoreClicked()
        {
            // Restore reports null whatever is typed, so the caller can drop the offset.
            OnDone?.Invoke(null);
        }

        private void OnDoneClicked()
        {
            OnDone?.Invoke(Value);
        }

        private void UnitsButton_clickCallback()
        {
            // Steps the enum forward by one, and any value whose integer passes 2 wraps back to
            // Days. The label and Value are then rebuilt with the new unit.
            DateDataUnits units = currentUnits + 1;
            if ((int)units > 2)
            {
                units = DateDataUnits.Days;
            }
            currentUnits = units;
            RefreshUnitsLabels();
            RefreshValueFromComponents();
        }

        private void Input_ValueChangeCallback(ui.text.TextControl textControl)
        {
            RefreshValueFromComponents();
        }

        private bool Input_ShouldChangeValue(string before, string after)
        {
            // Rejects any edit longer than three characters, such as a fourth digit typed after
            // "120", and then defers to the digit check.
            return after.Length <= MaxInputDigits && TypeHelper.ValidateDigits(before, after);
        }

        private void RefreshValueFromComponents()
        {
            // Empty or unparsable text clears Value, so Done reports null. With at most three
            // digits, a parsed offset is at most 999 and fits in a ushort. For example, "45" with
            // Weeks gives 45 weeks.
            if (string.IsNullOrEmpty(numberInput.Value) || !ushort.TryParse(numberInput.Value, out ushort offset))
            {
                Value = null;
                return;
            }

            Value = new DerivativeDateData(offset, currentUnits);
        }

        private void RefreshUnitsLabels()
        {
            switch (currentUnits)
            {
                case DateDataUnits.Months: unitsButton.Title = UserText.Months; break;
                case DateDataUnits.Weeks: unitsButton.Title = UserText.Weeks; break;
                case DateDataUnits.Days: unitsButton.Title = UserText.Days; break;
                // Any unit outside the three named cases shows an error title.
                default: unitsButton.Title = UserText.ErrorTitle; break;
            }
        }
    }
}
