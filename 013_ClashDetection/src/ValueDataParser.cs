/*
 * Converts text typed by the user into a ValueData of a given attribute value type, and builds the
 * error message for when that fails. TryParseValue dispatches on the type. Booleans accept
 * true/false or the localized yes/no. Numbers are parsed with the current culture plus a separator
 * fallback, then converted into feet, degrees, square feet or cubic feet, and lengths may also be
 * written as feet and inches. Dates must match one fixed format, and strings pass unchanged. The
 * public entry points differ only in which linear units they pass on.
 */
using System;
using System.Globalization;

public class ValueDataParser
{
    private const string CommonDecimalSeparatorA = ",";
    private const string CommonDecimalSeparatorB = ".";
    /// <summary>
    /// This is the only accepted date format, and it is also quoted in the DateTime error caption.
    /// </summary>
    private const string DateTimeFormat = "dd.MM.yyyy HH:mm";

    public static string GetParserErrorCaption(ralveto.db.AttribBase.ValueType valueType)
    {
        string errorCaption;
        string typeCaption = HelperV5.GetCaption(valueType);
        // DateTime and Boolean get the extended message naming the accepted input; other types
        // only name the type.
        if (valueType == ralveto.db.AttribBase.ValueType.DateTime)
        {
            errorCaption = string.Format(aux.UserText.EnteredValueMustBeOfTypeFormatExtended, typeCaption, DateTimeFormat);
        }
        else if (valueType == ralveto.db.AttribBase.ValueType.Boolean)
        {
            string yesNo = string.Format("{0}/{1}", aux.UserText.Yes, aux.UserText.No);
            errorCaption = string.Format(aux.UserText.EnteredValueMustBeOfTypeFormatExtended, typeCaption, yesNo);
        }
        else
        {
            errorCaption = string.Format(aux.UserText.EnteredValueMustBeOfTypeFormat, typeCaption);
        }

        return errorCaption;
    }

    public static bool TryParseInputFieldValue(string strValue, ralveto.db.AttribBase.ValueType valueType, out ValueData resultValue)
    {
        settings.UnitsEnum linearUnits = UnitsConverter.CurrentLinearUnits;
        // Here plain length numbers are read in meters when millimeters are set, and in decimal
        // feet when feet and inches are set. For example, 1.5 in millimeter mode becomes 1.5 /
        // 0.3048 ≈ 4.92 feet.
        switch (linearUnits)
        {
            case settings.UnitsEnum.Millimeters:
                linearUnits = settings.UnitsEnum.Meters;
                break;
            case settings.UnitsEnum.Feet_And_Inches:
                linearUnits = settings.UnitsEnum.Decimal_Feet;
                break;
        }

        return TryParseValue(strValue, valueType, linearUnits, out resultValue);
    }

    public static bool TryParseValue(string strValue, ralveto.db.AttribBase.ValueType valueType, out ValueData resultValue)
    {
        // The current units are used as they are, so in millimeter mode 1500 becomes 1500 / 304.8
        // ≈ 4.92 feet.
        settings.UnitsEnum linearUnits = UnitsConverter.CurrentLinearUnits;
        return TryParseValue(strValue, valueType, linearUnits, out resultValue);
    }

    public static bool TryParseValue(string strValue, ralveto.db.AttribBase.ValueType valueType, settings.UnitsEnum linearUnits, out ValueData resultValue)
    {
        switch (valueType)
        {
            case ralveto.db.AttribBase.ValueType.Boolean:
                return TryParseBool(strValue, out resultValue);
            case ralveto.db.AttribBase.ValueType.Double:
            case ralveto.db.AttribBase.ValueType.DoubleLength:
            case ralveto.db.AttribBase.ValueType.DoubleAngle:
            case ralveto.db.AttribBase.ValueType.DoubleArea:
            case ralveto.db.AttribBase.ValueType.DoubleVolume:
                return TryParseDouble(strValue, valueType, out resultValue, linearUnits);
            case ralveto.db.AttribBase.ValueType.DateTime:
                return TryParseDateTime(strValue, out resultValue);
            case ralveto.db.AttribBase.ValueType.Int64:
                return TryParseLong(strValue, out resultValue);
            case ralveto.db.AttribBase.ValueType.String:
            case ralveto.db.AttribBase.ValueType.DisplayString:
                // String types are accepted as given, without any check.
                resultValue = new ValueData(strValue, valueType);
                return true;
            default:
                resultValue = null;
                return false;
        }
    }

    private static bool TryParseBool(string strValue, out ValueData resultValue)
    {
        // bool.TryParse handles true and false in any case; the localized yes and no words are
        // checked only after it fails.
        bool parsed = bool.TryParse(strValue, out bool value);
        if (!parsed)
        {
            if (aux.TypeHelper.EqualsCaseInsensitive(strValue, aux.UserText.Yes))
            {
                value = true;
                parsed = true;
            }
            else if (aux.TypeHelper.EqualsCaseInsensitive(strValue, aux.UserText.No))
            {
                value = false;
                parsed = true;
            }
        }

        resultValue = parsed ? new ValueData(value) : null;
        return parsed;
    }

    private static bool TryParseDouble(string strValue, ralveto.db.AttribBase.ValueType valueType, out ValueData resultValue, settings.UnitsEnum linearUnits)
    {
        if (TryParseDouble(strValue, valueType, out double value, linearUnits))
        {
            resultValue = new ValueData(value, valueType);
            return true;
        }

        resultValue = null;
        return false;
    }

    private static bool TryParseLong(string strValue, out ValueData resultValue)
    {
        if (long.TryParse(strValue, out long value))
        {
            resultValue = new ValueData(value);
            return true;
        }

        resultValue = null;
        return false;
    }

    private static bool TryParseDateTime(string strValue, out ValueData resultValue)
    {
        // DateTimeStyles.None leaves the Kind unspecified, which ToUniversalTime treats as local
        // time, so the entered local time is shifted to UTC before its ticks are stored.
        if (DateTime.TryParseExact(strValue, DateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
        {
            value = value.ToUniversalTime();
            resultValue = new ValueData(value);
            return true;
        }

        resultValue = null;
        return false;
    }

    private static bool TryParseDouble(string strValue, ralveto.db.AttribBase.ValueType valueType, out double resultValue, settings.UnitsEnum linearUnits)
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        NumberStyles styles = NumberStyles.Float;
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no group
        // separators, so 1,5 fails in a culture using '.'.
        bool parsed = double.TryParse(strValue, styles, culture, out double value);
        if (!parsed)
        {
            // Both ',' and '.' are rewritten to the culture's decimal separator before parsing
            // again. With '.' as the separator, 1,5 becomes 1.5; with ',' as the separator, 1.5
            // becomes 1,5.
            string normalizedValue = strValue;
            string decimalSeparator = culture.NumberFormat.NumberDecimalSeparator;
            if (decimalSeparator != CommonDecimalSeparatorA)
                normalizedValue = normalizedValue.Replace(CommonDecimalSeparatorA, decimalSeparator);
            if (decimalSeparator != CommonDecimalSeparatorB)
                normalizedValue = normalizedValue.Replace(CommonDecimalSeparatorB, decimalSeparator);
            parsed = double.TryParse(normalizedValue, styles, culture, out value);
        }

        if (parsed)
        {
            // Plain Double needs no conversion; the other kinds go through the helpers below.
            switch (valueType)
            {
                case ralveto.db.AttribBase.ValueType.Double:
                    resultValue = value;
                    return true;
                case ralveto.db.AttribBase.ValueType.DoubleLength:
                    resultValue = ConvertDoubleToFeet(value, linearUnits);
                    return true;
                case ralveto.db.AttribBase.ValueType.DoubleAngle:
                    resultValue = ConvertDoubleToDegrees(value);
                    return true;
                case ralveto.db.AttribBase.ValueType.DoubleArea:
                    resultValue = ConvertDoubleToSquareFeet(value);
                    return true;
                case ralveto.db.AttribBase.ValueType.DoubleVolume:
                    resultValue = ConvertDoubleToCubicFeet(value);
                    return true;
                default:
                    resultValue = 0d;
                    return false;
            }
        }

        // Only lengths get the feet-inch fallback, whose result is already in feet and skips unit
        // conversion, so 5' 6" gives 5.5.
        if (valueType == ralveto.db.AttribBase.ValueType.DoubleLength)
            return FeetInchPartsToDoubleParser.TryParse(strValue, out resultValue);

        resultValue = 0d;
        return false;
    }

    private static double ConvertDoubleToFeet(double value, settings.UnitsEnum units)
    {
        // There are 0.3048 meters per foot, so 3 meters gives about 9.843 feet; any other units,
        // such as decimal feet, are returned unchanged.
        if (units == settings.UnitsEnum.Meters)
            return value / 0.3048;

        if (units == settings.UnitsEnum.Millimeters)
            return value / 304.8;

        return value;
    }

    private static double ConvertDoubleToDegrees(double value)
    {
        // When the angular units setting is its enum default, the value is divided by π/180 ≈
        // 0.01745329252, so 3.14159 becomes about 180.
        if (UnitsConverter.CurrentAngularUnits == default)
            return value / 0.01745329252;

        return value;
    }

    private static double ConvertDoubleToSquareFeet(double value)
    {
        // 0.09290304 is 0.3048 squared, and both metric modes read area as square meters, so 10
        // becomes about 107.64 square feet.
        if (UnitsConverter.CurrentLinearUnits == settings.UnitsEnum.Meters
            || UnitsConverter.CurrentLinearUnits == settings.UnitsEnum.Millimeters)
            return value / 0.09290304;

        return value;
    }

    private static double ConvertDoubleToCubicFeet(double value)
    {
        // This is 0.3048 cubed; in both metric modes 1 cubic meter becomes about 35.315 cubic
        // feet.
        if (UnitsConverter.CurrentLinearUnits == settings.UnitsEnum.Meters
            || UnitsConverter.CurrentLinearUnits == settings.UnitsEnum.Millimeters)
            return value / 0.028316846592000004;

        return value;
    }
}
