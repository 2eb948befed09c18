/*
 * Keeps a numeric value and its units in sync with a text field. Typing parses the text in the
 * current units into CurrentValue and records it, with those units, as the last input. Changing
 * units converts that last input through decimal feet into the new units and rewrites the text.
 * Init must run before the field's events are handled. Subclasses supply parsing, formatting,
 * conversion and unit comparison.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Measurements2D
{
    /// <summary>
    /// Represents input panel for calibration dialog.
    /// Displays and handles state of value input with corresponding units.
    /// </summary>
    [Serializable]
    public abstract class CalibrationDialogBaseUnitsInput<T>
    {
        [SerializeField] InputField input = null;

        // FIELDS
        private T currentUnits;
        /// <summary>
        /// lastInputValue and lastInputUnits anchor unit switches. SetCurrentUnits never updates
        /// them, so switching from A to B and back to A restores the exact typed value rather than
        /// a twice-converted one.
        /// </summary>
        private T lastInputUnits;

        private double? currentValue;
        private double? lastInputValue;
        
        //EVENTS
        public event Action OnValueChanged;

        // PROPERTIES
        public double? CurrentValue => currentValue;

        /// <summary>
        /// Also true for text that failed to parse, which lets callers tell an invalid entry from
        /// an empty one.
        /// </summary>
        public bool HasText => !string.IsNullOrEmpty(input.text);

        // Init

        public void Init()
        {
            input.onValueChanged.AddListener(Input_OnValueChanged);
            input.onEndEdit.AddListener(Input_OnEndEdit);
        }

        
        #region units changed/current value changed
        public void SetCurrentUnits(T units)
        {
            currentUnits = units;

            // There is no conversion when the units match the anchor or there is no anchor value.
            // A null anchor leaves CurrentValue null.
            if (IsSame(currentUnits, lastInputUnits) || !lastInputValue.HasValue)
                currentValue = lastInputValue;

            else if (lastInputValue.HasValue)
            {
                // Example: a value typed in units A and shown after switching to B is
                // ConvertDecimalFeetToUnits(ConvertUnitsToDecimalFeet(value, A), B). It is always
                // computed from the anchor.
                var decimalFeetValue = ConvertUnitsToDecimalFeet(lastInputValue.Value, lastInputUnits);
                currentValue = ConvertDecimalFeetToUnits(decimalFeetValue, currentUnits);
            }

            RefreshInputTextFromCurrentValue();
        }


        public void SetValueInCurrentUnits(double? value)
        {
            currentValue = value;
            RefreshInputTextFromCurrentValue();
            // A value set from code becomes the new anchor for later unit switches.
            RefreshLastInputDataFromCurrentValue();
        }


        private void Input_OnValueChanged(string inputStr)
        {
            // Empty and unparsable text both give null, and that null becomes the anchor, so a
            // later unit switch leaves the field empty.
            if (!string.IsNullOrEmpty(inputStr) && TryParseValue(inputStr, currentUnits, out double val))
                currentValue = val;
            
            else
                currentValue = null;

            RefreshLastInputDataFromCurrentValue();
            OnValueChanged?.Invoke();
        }

        private void Input_OnEndEdit(string inputStr)
        {
            // On leaving the field, the text is replaced by the formatted CurrentValue, which
            // normalises what was typed. It is replaced by null when nothing parsed.
            RefreshInputTextFromCurrentValue();
        }
        #endregion


        #region refresh calls
        private void RefreshInputTextFromCurrentValue()
        {
            string str = null;
            if (currentValue.HasValue)
                str = FormatValue(currentValue.Value, currentUnits);

            // SetTextWithoutNotify keeps this rewrite from re-entering Input_OnValueChanged and
            // overwriting the anchor.
            input.SetTextWithoutNotify(str);
        }

        private void RefreshLastInputDataFromCurrentValue()
        {
            lastInputValue = currentValue;
            lastInputUnits = currentUnits;
        }
        #endregion


        #region Abstract
        protected abstract bool TryParseValue(string inputStr, T units, out double valueInSpecifiedUnits);
        protected abstract string FormatValue(double valueInSpecifiedUnits, T units);

        protected abstract double ConvertDecimalFeetToUnits(double decimalFeetValue, T units);
        protected abstract double ConvertUnitsToDecimalFeet(double valueInSpecifiedUnits, T units);
        protected abstract bool IsSame(T units, T other);
        #endregion

    }
}
