/*
 * Parses a number with the current culture's rules. If that fails, it turns every comma and period
 * into the culture's decimal separator and tries again, so either mark is accepted.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

public class DoubleParser
{
    private const string CommonDecimalSeparatorA = ",";
    private const string CommonDecimalSeparatorB = ".";

    public static bool TryParse(string strValue, out double doubleValue)
    {
        CultureInfo currentCulture = CultureInfo.CurrentCulture;
        NumberStyles styles = NumberStyles.Float;

        bool success = double.TryParse(strValue, styles, currentCulture, out doubleValue);

        if (!success)
        {
            string stringToParse = strValue;
            string decimalSeparator = currentCulture.NumberFormat.NumberDecimalSeparator;

            // For example, under a culture that uses a comma, "1.5" fails the first pass because
            // NumberStyles.Float allows no thousands separator, then becomes "1,5" and parses;
            // "1.000,5" becomes "1,000,5" and still fails.
            if (decimalSeparator != CommonDecimalSeparatorA)
                stringToParse = stringToParse.Replace(CommonDecimalSeparatorA, decimalSeparator);

            if (decimalSeparator != CommonDecimalSeparatorB)
                stringToParse = stringToParse.Replace(CommonDecimalSeparatorB, decimalSeparator);

            success = double.TryParse(stringToParse, styles, currentCulture, out doubleValue);
        }

        return success;
    }
}
