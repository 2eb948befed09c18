/*
 * Two tab components behind the date picker. The absolute tab shows a chosen date and only signals
 * when the calendar should open; its Value is set from outside through RefreshFromData, or reset
 * to today by Clear. The relative tab builds a signed offset from a digit field, a sign toggle and
 * a unit button. It rebuilds Value after each change and raises OnValueChanged only when the
 * result differs from the previous one. An empty or unparsable field makes the relative Value
 * null.
 */
using System;
using aux;
using Date;
using Date.Filter;
using ui.common;
using ui.text;
using UnityEngine;

namespace issue.filter.date
{
    public class AbsoluteDateDataPickerTab : MonoBehaviour
    {
        public event Action OnOpenCalendarRequested;
        public IDateData Value { get; private set; }

        [SerializeField] Area container;
        [SerializeField] Element selectedDateLabel;
        [SerializeField] Area calendarOpenArea;

        private void Awake()
        {
            calendarOpenArea.clickCallback += CalendarOpenArea_clickCallback;
        }

        public void Show()
        {
            container.setEnabled(true);
        }

        public void Hide()
        {
            container.setEnabled(false);
        }

        public void RefreshFromData(AbsoluteDateData dateData)
        {
            // Only the label uses local time; Value keeps the data object as given.
            var currentTime = dateData.Value.ToLocalTime();
            selectedDateLabel.Title = DateFilterDateTimeFormatter.ToFilterViewDateString(currentTime);

            Value = dateData;
        }

        public void Clear()
        {
            var currentTime = DateTime.Today;
            selectedDateLabel.Title = DateFilterDateTimeFormatter.ToFilterViewDateString(currentTime);

            // A cleared absolute tab still holds a concrete date (today), whereas a cleared
            // relative tab holds null.
            Value = new AbsoluteDateData(currentTime);
        }

        private void CalendarOpenArea_clickCallback()
        {
            OnOpenCalendarRequested?.Invoke();
        }
    }

    public class RelativeDateDataPickerTab : MonoBehaviour
    {
        public event Action OnValueChanged;
        public IDateData Value { get; private set; }

        [SerializeField] Area container;
        [SerializeField] ToggleButton positiveToggle;
        [SerializeField] OnelineField numberInput;
        [SerializeField] Element unitsButton;
        [SerializeField] Element currentUnitLabel;
        /// <summary>
        /// Three digits cap an offset at 999 units, well inside the ushort range parsed below.
        /// </summary>
        const int MAX_INPUT_DIGITS = 3;

        /// <summary>
        /// Sign applied by Clear; SetDefaultPositive must set it before Clear for it to take
        /// effect.
        /// </summary>
        bool isPositiveByDefault;
        DateDataUnits units;

        private void Awake()
        {
            numberInput.ShouldChangeValue += Input_ShouldChangeValue;
            numberInput.valueChangeCallback += Input_ValueChangeCallback;
            numberInput.OnExternalClick += RefreshValueFromComponents;
            
            positiveToggle.clickCallback += PositiveToggle_clickCallback;
            unitsButton.clickCallback += UnitsButton_clickCallback;
        }

        public void SetDefaultPositive(bool isRelativePositiveByDefault)
        {
            isPositiveByDefault = isRelativePositiveByDefault;
        }

        public void Show()
        {
            container.setEnabled(true);
        }

        public void Hide()
        {
            container.setEnabled(false);
        }

        public void RefreshFromData(DerivativeDateData dateData)
        {
            // The field shows the magnitude and the toggle carries the sign: -5 shows "5" with the
            // toggle off, and 0 leaves the toggle as it was.
            numberInput.Value = (dateData.TimeOffset >= 0 ? dateData.TimeOffset : -dateData.TimeOffset).ToString();
            if (dateData.TimeOffset > 0)
                positiveToggle.On();
            else if (dateData.TimeOffset < 0)
                positiveToggle.Off();
            units = dateData.TimeOffsetUnits;
            RefreshUnitsLabels();

            Value = dateData;
        }

        public void Clear()
        {
            numberInput.Value = string.Empty;
            if (isPositiveByDefault)
                positiveToggle.On();
            else
                positiveToggle.Off();
            units = DateDataUnits.Days;
            RefreshUnitsLabels();

            // Cleared means null, not a zero offset, and no change event is raised here.
            Value = null;
        }

        private void UnitsButton_clickCallback()
        {
            // Steps to the next enum value and wraps back to Days after passing Months.
            var nextUnits = units + 1;
            if (nextUnits > DateDataUnits.Months)
                nextUnits = DateDataUnits.Days;

            units = nextUnits;
            RefreshUnitsLabels();
            RefreshValueFromComponents();
        }

        private void PositiveToggle_clickCallback()
        {
            positiveToggle.Toggle();
            RefreshValueFromComponents();
        }

        private void Input_ValueChangeCallback(TextControl textControl)
        {
            RefreshValueFromComponents();
        }

        bool Input_ShouldChangeValue(string before, string after)
        {
            // Refuses edits longer than three characters or failing TypeHelper's digit check.
            return after.Length <= MAX_INPUT_DIGITS && TypeHelper.ValidateDigits(before, after);
        }

        private void RefreshValueFromComponents()
        {
            // Previous value kept so the rebuilt one can be compared below.
            var newValue = Value;
            var isPositive = positiveToggle.IsOn;

            // Empty text, or text that ushort cannot parse, yields no relative date.
            if (string.IsNullOrEmpty(numberInput.Value) || !ushort.TryParse(numberInput.Value, out var value))
            {
                Value = null;
            }
            else
            {
                // For "7" with the toggle off, the offset is -7 in the current units.
                int signedValue = isPositive ? value : -value;
                Value = new DerivativeDateData(signedValue, units);
            }

            // Fires on a change from null to a value, from a value to null, or when IsSame reports
            // a different offset; two nulls or an equal offset stay silent.
            if (Value == null && newValue != null || Value != null && newValue == null || Value != null && !Value.IsSame(newValue))
                OnValueChanged?.Invoke();
        }

        private void RefreshUnitsLabels()
        {
            switch (units)
            {
                case DateDataUnits.Months:
                    unitsButton.Title = UserText.Months;
                    currentUnitLabel.Title = UserText.CurrentMonth;
                    break;
                case DateDataUnits.Weeks:
                    unitsButton.Title = UserText.Weeks;
                    currentUnitLabel.Title = UserText.CurrentWeek;
                    break;
                case DateDataUnits.Days:
                    unitsButton.Title = UserText.Days;
                    currentUnitLabel.Title = UserText.CurrentDay;
                    break;
                // An unknown unit shows the error title in both labels.
                default:
                    unitsButton.Title = currentUnitLabel.Title = UserText.ErrorTitle;
                    break;
            }
        }
    }
}
