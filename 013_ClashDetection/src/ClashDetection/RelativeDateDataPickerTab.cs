/*
 * Builds a relative date value from three inputs: a digit field of up to three characters, a sign
 * toggle and a unit cycled by a button. Every input change rebuilds Value from all three and
 * raises OnValueChanged only when the result differs from the previous value. RefreshFromData and
 * Clear set the inputs and Value directly, without any event. An empty field makes Value null.
 */
using System;
using ui6;
using UnityEngine;
using UnityEngine.UI;

namespace ClashDetection
{
    public class RelativeDateDataPickerTab : MonoBehaviour
    {
        [SerializeField]
        private RectTransform container;
        [SerializeField]
        private ToggleButton6 positiveToggle;
        [SerializeField]
        private InputField input;
        [SerializeField]
        private Button unitsButton;
        [SerializeField]
        private ZText unitsButtonLabel;
        [SerializeField]
        private ZText currentUnitLabel;

        /// <summary>
        /// Clear uses this sign; SetDefaultPositive only stores it.
        /// </summary>
        private bool isPositiveByDefault;

        private const int MAX_INPUT_DIGITS = 3;
        private Date.DateDataUnits units;

        public event Action OnValueChanged;
        public Date.IDateData Value { get; private set; }

        //Lifecycle.
        private void Awake()
        {
            //Input.
            input.characterLimit = MAX_INPUT_DIGITS;
            input.onValidateInput = Input_OnValidate;
            input.onValueChanged.AddListener(Input_OnValueChanged);
            // The end of editing runs the rebuild again; if nothing changed since the last
            // keystroke, it raises nothing.
            input.onEndEdit.AddListener((x) => RefreshValueFromComponents());

            //Positive toggle.
            positiveToggle.OnClick.AddListener(PositiveToggle_OnClick);

            //Units picker.
            unitsButton.onClick.AddListener(UnitsButton_OnClick);
        }

        public void SetDefaultPositive(bool isRelativePositiveByDefault)
        {
            isPositiveByDefault = isRelativePositiveByDefault;
        }

        //UI.
        public void Show()
        {
            container.gameObject.SetActive(true);
        }

        public void Hide()
        {
            container.gameObject.SetActive(false);
        }

        //Data.
        public void RefreshFromData(Date.DerivativeDateData dateData)
        {
            // The field shows the size of the offset, and the sign goes to the toggle; for
            // example, -5 shows 5 with the toggle off.
            string strDays = (dateData.TimeOffset >= 0 ?
                dateData.TimeOffset : -dateData.TimeOffset).ToString();

            input.SetTextWithoutNotify(strDays);

            //Positive depends on time offset sign.
            {
                // A zero offset leaves the toggle as it was.
                if (dateData.TimeOffset > 0)
                {
                    positiveToggle.SetState(true);
                }
                else if (dateData.TimeOffset < 0)
                {
                    positiveToggle.SetState(false);
                }
            }

            this.units = dateData.TimeOffsetUnits;
            RefreshUnitsLabels();

            // Value is set directly, so OnValueChanged is not raised.
            Value = dateData;
        }

        public void Clear()
        {
            input.SetTextWithoutNotify(string.Empty);
            positiveToggle.SetState(isPositiveByDefault);

            this.units = Date.DateDataUnits.Days;
            RefreshUnitsLabels();

            // Clear raises no event, even when Value was non-null before.
            Value = null;
        }

        //UI.
        private void UnitsButton_OnClick()
        {
            // Moves to the next enum value; anything past Weeks wraps back to Days.
            Date.DateDataUnits nextUnit = (Date.DateDataUnits)(units + 1);

            if (nextUnit > Date.DateDataUnits.Weeks)
            {
                nextUnit = Date.DateDataUnits.Days;
            }

            this.units = nextUnit;
            RefreshUnitsLabels();
            // The unit is part of Value, so a non-empty field yields a new value and raises an
            // event.
            RefreshValueFromComponents();
        }

        private void PositiveToggle_OnClick()
        {
            positiveToggle.SetState(!positiveToggle.IsOn.Value);
            RefreshValueFromComponents();
        }

        //Callback.
        private void Input_OnValueChanged(string arg0)
        {
            RefreshValueFromComponents();
        }
        
        /// <summary>
        /// Returning the null char tells the InputField to drop the typed character.
        /// </summary>
        private char Input_OnValidate(string text, int charIndex, char addedChar)
        {
            if(!char.IsDigit(addedChar))
            {
                //Ignore any char that is not a digit.
                return '\0';
            }

            return addedChar;
        }

        //Helper.
        private void RefreshValueFromComponents()
        {
            Date.IDateData previousValue = Value;
            bool isPositive = positiveToggle.IsOn.Value;

            // A failed parse is treated the same as an empty field.
            if (string.IsNullOrEmpty(input.text) || 
                !ushort.TryParse(input.text, out ushort timeOffset))
            {
                Value = null;
            }
            else
            {
                // Example: a field of 12 with the toggle off gives an offset of -12 in the current
                // unit.
                Value = new Date.DerivativeDateData(
                    isPositive ? timeOffset : -timeOffset, 
                    units);
            }

            // Null to null raises nothing, and null to a value or back raises an event. Two values
            // raise an event only if IsSame says they differ.
            bool valueChanged = (Value == null && previousValue != null) ||
                (Value != null && previousValue == null) ||
                (Value != null && !Value.IsSame(previousValue));
            if (valueChanged)
            {
                OnValueChanged?.Invoke();
            }
        }

        private void RefreshUnitsLabels()
        {
            // Both labels follow the unit: the button names the unit, and the other label names
            // the current period of it.
            switch (units)
            {
                case Date.DateDataUnits.Months:
                {
                    unitsButtonLabel.text = aux.UserText.Months;
                    currentUnitLabel.text = aux.UserText.CurrentMonth;

                    break;
                }
                case Date.DateDataUnits.Weeks:
                {
                    unitsButtonLabel.text = aux.UserText.Weeks;
                    currentUnitLabel.text = aux.UserText.CurrentWeek;
                    
                    break;
                }
                case Date.DateDataUnits.Days:
                {
                    unitsButtonLabel.text = aux.UserText.Days;
                    currentUnitLabel.text = aux.UserText.CurrentDay;
                    
                    break;
                }
                // Any unit other than the three above gets the error title on both labels.
                default:
                {
                    //error.
                    {
                        unitsButtonLabel.text = aux.UserText.ErrorTitle;
                        currentUnitLabel.text = aux.UserText.ErrorTitle;
                    }

                    break;
                }
            }
        }
    }
}
