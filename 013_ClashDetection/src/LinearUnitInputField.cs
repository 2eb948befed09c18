/*
 * Numeric input field that always hands values to and from its callers in feet, while showing them
 * in the user's linear units, feet or metres, as set in current settings. Refresh reads the unit
 * setting, updates the unit caption and writes the converted value. GetFeets converts the typed
 * text back using the unit captured at the last Refresh. A validation hook allows only digits and
 * a single decimal separator.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class LinearUnitInputField : MonoBehaviour
{
    [SerializeField]
    protected InputField inputField;
    [SerializeField] private Text unitCaption;

    /// <summary>
    /// Starts as feet, so GetFeets before any Refresh returns the typed value unchanged.
    /// </summary>
    private bool isCurrentUnitsFeets = true;

    private static settings.Paramerters settings
    {
        get { return aux.Singleton<SettingsService>.Instance.CurrentSettings; }
    }

    private void Awake()
    {
        inputField.onValidateInput += ValidateInputHandler;
    }

    public void Refresh(float feets)
    {
        RefreshCurrentUnits();
        RefreshInputFieldValue(feets);
    }

    public float GetFeets()
    {
        float inputValue = GetInputFieldValueAsFloat();
        bool noConversionNeeded = isCurrentUnitsFeets;
        if (noConversionNeeded)
        {
            return inputValue;
        }
        else
        {
            // Multiplies metres by 3.28084 to get feet; for example, 2 m typed returns about 6.56
            // ft.
            return inputValue * 3.28084f;
        }
    }

    private float GetInputFieldValueAsFloat()
    {
        bool isEmptyInput = string.IsNullOrWhiteSpace(inputField.text);
        if (isEmptyInput)
        {
            // Blank or whitespace-only text counts as zero and is not parsed.
            return 0;
        }
        return ClashDetection.ClashDetectionDataHelper.ParseFloat(inputField.text);
    }

    public void SetIsInteractable(bool value)
    {
        inputField.interactable = value;
    }

    private void RefreshCurrentUnits()
    {
        isCurrentUnitsFeets = IsCurrentUnitsFeets();
        unitCaption.text = isCurrentUnitsFeets ? "ft" : "m";
    }

    private void RefreshInputFieldValue(float feets)
    {
        if (isCurrentUnitsFeets)
        {
            inputField.text = feets.ToString();
        }
        else
        {
            // For example, 10 ft is shown as about 3.048 m.
            float meters = feets / 3.28084f;
            inputField.text = meters.ToString();
        }
    }

    private bool IsCurrentUnitsFeets()
    {
        // Any unit other than the two feet options is treated as metres.
        bool result = false;

        switch (settings.LinearUnits)
        {
            case global::settings.UnitsEnum.Feet_And_Inches:
            case global::settings.UnitsEnum.Decimal_Feet:
                result = true;
                break;
        }
        return result;
    }

    private char ValidateInputHandler(string text, int charIndex, char addedChar)
    {
        bool isNumber = addedChar >= '0' && addedChar <= '9';
        if (isNumber)
        {
            return addedChar;
        }
        else
        {
            bool isFloatDelimiter = addedChar == '.' || addedChar == ',';
            // Either '.' or ',' counts as a separator, and only one of them may appear in the
            // text.
            bool containsFloatDelimiter = text.IndexOfAny(new char[] { '.', ',' }) != -1;

            if (isFloatDelimiter)
            {
                if (containsFloatDelimiter == false)
                {
                    return addedChar;
                }
            }
        }
        // Returning char 0 makes the input field reject the typed character.
        return (char)0;
    }
}
