/*
 * Turns stored attribute values into display strings using the units and precision chosen in the
 * current settings. Lengths arrive in feet, areas in square feet, volumes in cubic feet, angles in
 * degrees and dates as ticks. Most public formatters are thin wrappers that read the live settings
 * and forward to an overload taking explicit units and precisions; the _THREAD_SAFE entry point
 * receives all of these as arguments instead. Decimal output goes through a cached table of format
 * strings. Feet-and-inches output splits a length into whole feet, whole inches and a reduced
 * fraction of an inch, then assembles the text. Helpers also report the unit caption for a value
 * type and whether a type holds a double.
 */
using aux;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using ralveto.db;
using static ralveto.Project.Props5;
using static ralveto.Project.Props5.Search;
using settings;
using UnitsEnum = settings.UnitsEnum;

public static class UnitsConverter
{
    // conversion coefficients
    public const double FeetToMeters = 0.3048;
    /// <summary>
    /// Square of the feet-to-meters factor (0.3048²).
    /// </summary>
    public const double SqrFeetToSqrMeters = 0.09290304;
    /// <summary>
    /// Cube of 0.3048.
    /// </summary>
    public const double CubFeetToCubMeters = 0.028316846592000004;
    public const double FeetToMillimeters = 304.8;
    /// <summary>
    /// Square of 304.8; the next constant is its cube.
    /// </summary>
    public const double SqrFeetToSqrMillimeters = 92903.04000000001;
    public const double CubFeetToCubMillimeters = 2.8316846592000004e+07;
    /// <summary>
    /// Degrees-to-radians factor, π/180 rounded.
    /// </summary>
    public const double DegreesToRadians = 0.01745329252;

    // misc. units
    public const int InchesInFeet = 12;
    public const float MetersToFeet = 3.28084f;

    // base units strings
    public const string MetersCaption = "m";
    /// <summary>
    /// The escapes \xb2 and \xb3 are superscript two and three, and \xb0 is the degree sign.
    /// </summary>
    public const string SqrMetersCaption = "m\xb2";
    public const string CubMetersCaption = "m\xb3";
    public const string MillimetersCaption = "mm";
    public const string InchesCaption = "in";
    public const string FeetCaption = "ft";
    public const string SqrFeetCaption = "ft\xb2";
    public const string CubFeetCaption = "ft\xb3";
    public const string DegreesCaption = "\xb0";
    public const string RadiansCaption = "rad";

    // misc. format strings
    public const string DefaultDateFormat = "dd.MM.yyyy HH:mm";

    // private format strings
    private const string UnitsSuffixFormat = "{0} {1}";

    // private properties
    private static settings.Paramerters settings => Singleton<SettingsService>.Instance.CurrentSettings;

    // properties
    public static UnitsEnum CurrentLinearUnits => UnitsConverter.settings.LinearUnits;
    /// <summary>
    /// Each of these properties reads the settings service on every access, so a settings change
    /// takes effect on the next format call.
    /// </summary>
    public static AngularUnitsEnum CurrentAngularUnits => UnitsConverter.settings.AngularUnits;
    public static MeterAccuracyEnum CurrentDecimalPrecision => UnitsConverter.settings.DecimalPrecision;
    public static FeetAccuracyEnum CurrentFractionPrecision => UnitsConverter.settings.FractionPrecision2;


    #region Formatting

    /// <summary>
    /// Display variant: unit types get their caption appended. Bool reads the long as true when
    /// greater than zero. Types not listed, such as strings and Int64, fall back to Value.ToString.
    /// </summary>
    public static string FormatValueToString(Value value)
    {
        string valueString = string.Empty;

        AttribBase.ValueType type = value.Type;
        double valueDouble = value.Double;
        long valueLong = value.Long;


        switch (type)
        {
            case AttribBase.ValueType.Bool:
                valueString = FormatBoolToString(valueLong > 0);
                break;
            case AttribBase.ValueType.DateTime:
                valueString = FormatDateToString(valueLong);
                break;
            case AttribBase.ValueType.Double:
                valueString = FormatDoubleToString(valueDouble);
                break;
            case AttribBase.ValueType.DoubleLength:
                valueString = FormatLengthToString(valueDouble);
                break;
            case AttribBase.ValueType.DoubleAngle:
                valueString = FormatAngleToString(valueDouble);
                break;
            case AttribBase.ValueType.DoubleArea:
                valueString = FormatAreaFeetToString(valueDouble);
                break;
            case AttribBase.ValueType.DoubleVolume:
                valueString = FormatVolumeToString(valueDouble);
                break;
            default:
                valueString = value.ToString();
                break;
        }

        return valueString;
    }

    /// <summary>
    /// Same dispatch as FormatValueToString, except that length, angle, area and volume pass false
    /// and so carry no caption. A length under the Feet_And_Inches setting still comes out in
    /// feet-inch notation.
    /// </summary>
    public static string FormatValueToInputString(Value value)
    {
        string valueString = string.Empty;

        AttribBase.ValueType type = value.Type;
        double valueDouble = value.Double;
        long valueLong = value.Long;

        switch (type)
        {
            case AttribBase.ValueType.Bool:
                valueString = FormatBoolToString(valueLong > 0);
                break;
            case AttribBase.ValueType.DateTime:
                valueString = FormatDateToString(valueLong);
                break;
            case AttribBase.ValueType.Double:
                valueString = FormatDoubleToString(valueDouble);
                break;
            case AttribBase.ValueType.DoubleLength:
                valueString = FormatLengthToString(valueDouble, false);
                break;
            case AttribBase.ValueType.DoubleAngle:
                valueString = FormatAngleToString(valueDouble, false);
                break;
            case AttribBase.ValueType.DoubleArea:
                valueString = FormatAreaFeetToString(valueDouble, false);
                break;
            case AttribBase.ValueType.DoubleVolume:
                valueString = FormatVolumeToString(valueDouble, false);
                break;
            default:
                valueString = value.ToString();
                break;
        }

        return valueString;
    }

    /// <summary>
    /// Same as the input variant but reads a DoubleLongUnion, and returns an empty string for any
    /// type not listed rather than a ToString fallback.
    /// </summary>
    public static string FormatDoubleLongToString(AttribBase.ValueType valueType, DoubleLongUnion doubleLong)
    {
        switch (valueType)
        {
            case AttribBase.ValueType.Bool:
                return FormatBoolToString(doubleLong.Long > 0);
            case AttribBase.ValueType.DateTime:
                return FormatDateToString(doubleLong.Long);
            case AttribBase.ValueType.Double:
                return FormatDoubleToString(doubleLong.Double);
            case AttribBase.ValueType.DoubleLength:
                return FormatLengthToString(doubleLong.Double, false);
            case AttribBase.ValueType.DoubleAngle:
                return FormatAngleToString(doubleLong.Double, false);
            case AttribBase.ValueType.DoubleArea:
                return FormatAreaFeetToString(doubleLong.Double, false);
            case AttribBase.ValueType.DoubleVolume:
                return FormatVolumeToString(doubleLong.Double, false);
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Reads no settings: units and precisions all come from the arguments. The argument named
    /// anglePrecision is passed on as the target angular units, and plain doubles use
    /// metersPrecision.
    /// </summary>
    public static string FormatDoubleLongToString_THREAD_SAFE(
        AttribBase.ValueType valueType,
        DoubleLongUnion doubleLong,
        UnitsEnum units,
        MeterAccuracyEnum metersPrecision,
        FeetAccuracyEnum feetPrecision,
        AngularUnitsEnum anglePrecision)
    {
        switch (valueType)
        {
            case AttribBase.ValueType.Bool:
                return FormatBoolToString(doubleLong.Long > 0);
            case AttribBase.ValueType.DateTime:
                return FormatDateToString(doubleLong.Long);
            case AttribBase.ValueType.Double:
                return FormatDoubleToString(doubleLong.Double, metersPrecision);
            case AttribBase.ValueType.DoubleLength:
                return FormatLengthToString(doubleLong.Double, units, metersPrecision, feetPrecision, false);
            case AttribBase.ValueType.DoubleAngle:
                return FormatAngleToString(doubleLong.Double, anglePrecision, metersPrecision, false);
            case AttribBase.ValueType.DoubleArea:
                return FormatAreaFeetToString(doubleLong.Double, units, metersPrecision, false);
            case AttribBase.ValueType.DoubleVolume:
                return FormatVolumeToString(doubleLong.Double, units, metersPrecision, false);
            default:
                return string.Empty;
        }
    }

    public static string FormatBoolToString(bool value)
    {
        if (!value)
            return UserText.No;
        return UserText.Yes;
    }

    /// <summary>
    /// new DateTime(ticks) has Kind Unspecified, which ToLocalTime treats as UTC, so the stored
    /// ticks are shown shifted to the local time zone.
    /// </summary>
    public static string FormatDateToString(long ticks)
    {
        DateTime dateValue = new DateTime(ticks).ToLocalTime();

        return dateValue.ToString(DefaultDateFormat);
    }

    public static string FormatDoubleToString(double value)
    {
        return FormatDoubleToString(value, CurrentDecimalPrecision);
    }

    /// <summary>
    /// Looks up the format for the precision; an unknown value logs an error and uses three
    /// optional decimals. The '#' digits drop trailing zeros, e.g. at METER_001, 3.0 prints "3" and
    /// 2.5 prints "2.5", using the current culture's separator.
    /// </summary>
    public static string FormatDoubleToString(double value, MeterAccuracyEnum precision)
    {
        string format;

        if (!UnitsConverter.doubleFormatCache.TryGetValue(precision, out format))
        {
            Debug.LogErrorFormat("Invalid value for decimal precision {0} - will use default one", precision);
            format = "{0:0.###}";
        }
        return string.Format(CultureInfo.CurrentCulture, format, value);
    }

    /// <summary>
    /// A two-argument call binds to the overload above, because C# prefers the candidate that needs
    /// no optional parameter. A non-empty suffix is joined with a space, e.g. "2.5 m²".
    /// </summary>
    public static string FormatDoubleToString(double value, MeterAccuracyEnum precision, string unitsSuffix = null)
    {
        string result = FormatDoubleToString(value, precision);

        if (!string.IsNullOrEmpty(unitsSuffix))
            result = string.Format(UnitsConverter.UnitsSuffixFormat, result, unitsSuffix);

        return result;
    }

    public static string FormatLengthToString(double feet, bool useDecimalUnitsSuffix = true)
    {
        return FormatLengthToString(
            feet,
            CurrentLinearUnits,
            CurrentDecimalPrecision,
            CurrentFractionPrecision,
            useDecimalUnitsSuffix);
    }

    /// <summary>
    /// Returns the number and its caption separately; the caption is empty in feet-and-inches mode.
    /// </summary>
    public static (string, string) FormatLengthAndUnitsToString(double feet)
    {
        return FormatLengthToString(
            feet,
            CurrentLinearUnits,
            CurrentDecimalPrecision,
            CurrentFractionPrecision);
    }

    /// <summary>
    /// Example: 5 ft in Meters at METER_001 becomes 1.524, giving ("1.52", "m") and then "1.52 m"
    /// when the suffix is requested.
    /// </summary>
    public static string FormatLengthToString(
        double feet,
        UnitsEnum units,
        MeterAccuracyEnum decimalPrecision,
        FeetAccuracyEnum fractionPrecision,
        bool useDecimalUnitsSuffix)
    {
        (string, string) valueWithSuffix = FormatLengthToString(feet, units, decimalPrecision, fractionPrecision);

        string value = valueWithSuffix.Item1;
        string suffix = valueWithSuffix.Item2;

        if (useDecimalUnitsSuffix && !string.IsNullOrEmpty(suffix))
            value = string.Format(UnitsConverter.UnitsSuffixFormat, value, suffix);

        return value;
    }

    /// <summary>
    /// Swaps Feet_And_Inches for Decimal_Feet and Millimeters for Meters, so the result is always a
    /// plain decimal number. For example, 2.5 ft with Millimeters set and METER_001 gives ("0.76",
    /// "m").
    /// </summary>
    public static (string, string) FormatLengthForInputField(double feet)
    {
        UnitsEnum units = (UnitsEnum)
            (CurrentLinearUnits == UnitsEnum.Feet_And_Inches ? UnitsEnum.Decimal_Feet
                        : CurrentLinearUnits == UnitsEnum.Millimeters ? UnitsEnum.Meters
                        : CurrentLinearUnits);


        MeterAccuracyEnum decimalPrecision = UnitsConverter.CurrentDecimalPrecision;
        FeetAccuracyEnum fractionPrecision = UnitsConverter.CurrentFractionPrecision;


        return FormatLengthToString(
            feet,
            units,
            decimalPrecision,
            fractionPrecision);
    }

    /// <summary>
    /// Millimeters ignore decimalPrecision and always round to whole units, e.g. 1 ft becomes 304.8
    /// and prints "305". Unrecognized units print the raw feet value with no caption.
    /// </summary>
    public static (string, string) FormatLengthToString(
        double feet,
        UnitsEnum units,
        MeterAccuracyEnum decimalPrecision,
        FeetAccuracyEnum fractionPrecision)
    {
        if (units == UnitsEnum.Feet_And_Inches)
            return (FormatFeetToFeetInchesString(feet, fractionPrecision), string.Empty);
        if (units == UnitsEnum.Decimal_Feet)
            return (FormatDoubleToString(feet, decimalPrecision), FeetCaption);
        if (units == UnitsEnum.Meters)
            return (FormatDoubleToString(FeetToMeters * feet, decimalPrecision), MetersCaption);
        if (units == UnitsEnum.Millimeters)
            return (FormatDoubleToString(FeetToMillimeters * feet, MeterAccuracyEnum.METER_1), MillimetersCaption);

        return (FormatDoubleToString(feet, decimalPrecision), string.Empty);
    }

    public static string FormatAngleToString(double degrees, bool useUnitsSuffix = true)
    {
        return FormatAngleToString(degrees, CurrentAngularUnits, CurrentDecimalPrecision, useUnitsSuffix);
    }

    /// <summary>
    /// Radians multiply by the constant factor. Any other unit setting prints the raw degrees
    /// without a caption, whatever useUnitsSuffix says.
    /// </summary>
    public static string FormatAngleToString(double degrees, AngularUnitsEnum targetUnits, MeterAccuracyEnum precision, bool useUnitsSuffix = true)
    {
        if (targetUnits == AngularUnitsEnum.Degrees)
            return FormatDoubleToString(degrees, precision, useUnitsSuffix ? DegreesCaption : null);
        if (targetUnits == AngularUnitsEnum.Radians)
            return FormatDoubleToString(DegreesToRadians * degrees, precision, useUnitsSuffix ? RadiansCaption : null);

        return FormatDoubleToString(degrees, precision);
    }

    public static string FormatAreaFeetToString(double squareFeet, bool useUnitsSuffix = true)
    {
        return FormatAreaFeetToString(squareFeet, CurrentLinearUnits, CurrentDecimalPrecision, useUnitsSuffix);
    }

    /// <summary>
    /// Both feet settings give square feet, and both metric settings give square meters (there is
    /// no square-millimeter output). Example: 100 ft² at METER_001 becomes 9.290304, shown as "9.29
    /// m²".
    /// </summary>
    public static string FormatAreaFeetToString(double squareFeet, UnitsEnum units, MeterAccuracyEnum precision, bool useUnitsSuffix = true)
    {
        if (units == UnitsEnum.Feet_And_Inches || units == UnitsEnum.Decimal_Feet)
            return FormatDoubleToString(squareFeet, precision, useUnitsSuffix ? SqrFeetCaption : null);
        if (units == UnitsEnum.Meters || units == UnitsEnum.Millimeters)
            return FormatDoubleToString(SqrFeetToSqrMeters * squareFeet, precision, useUnitsSuffix ? SqrMetersCaption : null);

        return FormatDoubleToString(squareFeet, precision);
    }

    public static string FormatVolumeToString(double cubicFeet, bool useUnitsSuffix = true)
    {
        return FormatVolumeToString(cubicFeet, CurrentLinearUnits, CurrentDecimalPrecision, useUnitsSuffix);
    }

    /// <summary>
    /// Same unit grouping as area; for example, 10 ft³ in a metric setting at METER_001 becomes
    /// 0.28316…, shown as "0.28 m³".
    /// </summary>
    public static string FormatVolumeToString(double cubicFeet, UnitsEnum units, MeterAccuracyEnum precision, bool useUnitsSuffix = true)
    {
        if (units == UnitsEnum.Feet_And_Inches || units == UnitsEnum.Decimal_Feet)
            return FormatDoubleToString(cubicFeet, precision, useUnitsSuffix ? CubFeetCaption : null);
        if (units == UnitsEnum.Meters || units == UnitsEnum.Millimeters)
            return FormatDoubleToString(CubFeetToCubMeters * cubicFeet, precision, useUnitsSuffix ? CubMetersCaption : null);

        return FormatDoubleToString(cubicFeet, precision);
    }

    #endregion Formatting

    #region Private Members

    /// <summary>
    /// Each decimal precision maps to a format with that many optional fraction digits, from none
    /// up to six.
    /// </summary>
    private static readonly Dictionary<MeterAccuracyEnum, string> doubleFormatCache = new Dictionary<MeterAccuracyEnum, string>
    {
        { MeterAccuracyEnum.METER_1, "{0:0}" },
        { MeterAccuracyEnum.METER_01, "{0:0.#}" },
        { MeterAccuracyEnum.METER_001, "{0:0.##}" },
        { MeterAccuracyEnum.METER_0001, "{0:0.###}" },
        { MeterAccuracyEnum.METER_00001, "{0:0.####}" },
        { MeterAccuracyEnum.METER_000001, "{0:0.#####}" },
        { MeterAccuracyEnum.METER_0000001, "{0:0.######}" }
    };

    /// <summary>
    /// Maps each fraction setting to the number of parts per inch; FEET_1 maps to 0, which means no
    /// inch fraction.
    /// </summary>
    private static readonly Dictionary<FeetAccuracyEnum, uint> fractionPrecisionCache = new Dictionary<FeetAccuracyEnum, uint>
    {
        { FeetAccuracyEnum.FEET_1, 0 },
        { FeetAccuracyEnum.FEET_INCH_1, 1 },
        { FeetAccuracyEnum.FEET_INCH_2, 2 },
        { FeetAccuracyEnum.FEET_INCH_4, 4 },
        { FeetAccuracyEnum.FEET_INCH_8, 8 },
        { FeetAccuracyEnum.FEET_INCH_16, 16 },
        { FeetAccuracyEnum.FEET_INCH_32, 32 },
        { FeetAccuracyEnum.FEET_INCH_64, 64 },
        { FeetAccuracyEnum.FEET_INCH_128, 128 },
        { FeetAccuracyEnum.FEET_INCH_256, 256 }
    };
    #region Feet and inches formatting

    // "Precision" actually is meant as the max amount of fractions in
    // one inch (e.g., inches divided into halves or quarters). Obviously,
    // this has nothing to do with decimal-representation 'precision':
    private static uint GetPrecision(FeetAccuracyEnum precision)
    {
        uint value;

        // An unknown setting falls back to 1 part per inch, i.e. whole inches.
        if (!UnitsConverter.fractionPrecisionCache.TryGetValue(precision, out value))
        {
            Debug.LogErrorFormat("Invalid value for fraction precision {0} - will use default one", precision);
            value = 1;
        }

        return value;
    }

    /// <summary>
    /// Converts to inches first, so GetInchesParts returns the whole-inch count in feetRounded.
    /// That count is passed in the inch position with zero feet, giving inch-only text, e.g. 1.5 ft
    /// at FEET_INCH_2 gives 18".
    /// </summary>
    private static string FormatFeetToInchesString(double feet, FeetAccuracyEnum accuracy)
    {
        bool isNegative = feet < 0;
        long feetRounded;
        uint inchRounded;
        uint precision;
        GetInchesParts(feet * UnitsConverter.InchesInFeet, accuracy, out feetRounded, out inchRounded, out precision);
        return UnitsConverter.FormatFeetInchesParts(isNegative, 0, feetRounded, inchRounded, precision);
    }

    /// <summary>
    /// Works on the absolute value and carries the sign separately. FEET_1 rounds to whole feet
    /// with banker's rounding, so 2.5 ft prints "2'".
    /// </summary>
    private static string FormatFeetToFeetInchesString(double feet, FeetAccuracyEnum accuracy)
    {
        bool isNegative = feet < 0;

        if (accuracy == FeetAccuracyEnum.FEET_1)
        {
            long feetRounded = (long)Math.Round(Math.Abs(feet), MidpointRounding.ToEven);
            return UnitsConverter.FormatFeetInchesParts(isNegative, feetRounded, 0, 0, 0);
        }
        else
        {
            long feetInt;
            long inchesInt;
            uint inchParts;
            uint precision;
            GetFeetInchesParts(feet, accuracy, out feetInt, out inchesInt, out inchParts, out precision);
            return UnitsConverter.FormatFeetInchesParts(isNegative, feetInt, inchesInt, inchParts, precision);
        }
    }

    /// <summary>
    /// The fractional foot is turned into inches. If rounding pushes the inches to 12, they carry
    /// into feet: 2.999 ft at FEET_INCH_1 leaves 11.988 in, which rounds up to 12 in, so the result
    /// is 3 ft 0 in and prints "3'".
    /// </summary>
    private static void GetFeetInchesParts(double feet, FeetAccuracyEnum accuracy, out long feetInt, out long inchesInt, out uint inchParts, out uint precision)
    {
        double feetAbs = Math.Abs(feet);
        feetInt = (long)Math.Floor(feetAbs);
        GetInchesParts((feetAbs - feetInt) * InchesInFeet, accuracy, out inchesInt, out inchParts, out precision);

        if (inchesInt >= InchesInFeet)
        {
            inchesInt = inchesInt - InchesInFeet;
            feetInt = feetInt + 1;
        }
    }

    /// <summary>
    /// Rounds the fractional inch to the nearest 1/precision, then reduces the fraction, e.g. 5.375
    /// in at FEET_INCH_16 gives 5 whole inches and 6/16, reduced to 3/8.
    /// </summary>
    private static void GetInchesParts(double inches, FeetAccuracyEnum accuracy, out long inchesInt, out uint inchParts, out uint precision)
    {
        inchesInt = (long)Math.Floor(inches);
        precision = GetPrecision(accuracy);
        inchParts = (uint)Math.Round(precision * (inches - inchesInt), MidpointRounding.ToEven);

        // The precision > 0 guard matters for FEET_1: there inchParts is always 0, and 0 >= 0
        // would otherwise add a spurious inch.
        if (precision > 0 && inchParts >= precision)
        {
            inchParts = inchParts - precision;
            inchesInt = inchesInt + 1;
        }

        // Reduction only runs on a nonzero numerator, since 0 % 2 is 0 and halving zero would
        // never end.
        if (inchParts > 0)
        {
            while (inchParts % 2 == 0)
            {
                inchParts = inchParts / 2;
                precision = precision / 2;
            }
        }
    }

    /// <summary>
    /// Builds text such as "3' - 5 3/8\"". The minus sign is written only when some part is
    /// nonzero, so a negative value that rounds to nothing prints "0".
    /// </summary>
    private static string FormatFeetInchesParts(bool isNegative, long feetInt, long inchesInt, uint inchParts, uint precision)
    {
        StringBuilder result = new StringBuilder();

        if (isNegative)
        {
            if (feetInt > 0 || inchesInt > 0 || inchParts > 0)
                result.Append('-');
        }

        if (feetInt > 0)
        {
            result.Append(feetInt);
            result.Append('\'');

            if (inchesInt > 0 || inchParts > 0)
            {
                result.Append(' ');
                result.Append('-');
                result.Append(' ');
            }
        }

        if (inchesInt > 0)
        {
            result.Append(inchesInt);

            if (inchParts > 0)
                result.Append(' ');
            else
                result.Append('\"');
        }

        if (inchParts > 0)
        {
            result.Append(inchParts);
            result.Append('/');
            result.Append(precision);
            result.Append('\"');
        }

        if (result.Length == 0)
            return "0";

        return result.ToString();
    }

    #endregion Feet and inches formatting
    #endregion Private Members
    /// <summary>
    /// Int64 and DateTime are not counted as doubles, even though both are offered numeric
    /// operators.
    /// </summary>
    public static bool IsDouble(this AttribBase.ValueType valueType)
    {
        switch (valueType)
        {
            case AttribBase.ValueType.Double:
            case AttribBase.ValueType.DoubleAngle:
            case AttribBase.ValueType.DoubleLength:
            case AttribBase.ValueType.DoubleArea:
            case AttribBase.ValueType.DoubleVolume:
                return true;
        }

        return false;
    }
    public static bool IsDouble(this PropertyCondition.DataType.TypeEnum type)
    {
        switch (type)
        {
            case PropertyCondition.DataType.TypeEnum.Double:
            case PropertyCondition.DataType.TypeEnum.Linear:
            case PropertyCondition.DataType.TypeEnum.Area:
            case PropertyCondition.DataType.TypeEnum.Volume:
            case PropertyCondition.DataType.TypeEnum.Angle:
                return true;
        }
        return false;
    }

    /// <summary>
    /// The parameter hides the CurrentLinearUnits property, so linear, area and volume captions
    /// follow the argument while angles still read the live settings. Unlike FormatLengthToString,
    /// Feet_And_Inches yields "ft" here. Types not listed get an empty string.
    /// </summary>
    public static string GetCurrentUnitsSuffix(AttribBase.ValueType valueType,UnitsEnum CurrentLinearUnits)
    {
        string unitsSuffix = string.Empty;
        if (valueType == AttribBase.ValueType.DoubleLength)
        {
            if (CurrentLinearUnits == UnitsEnum.Feet_And_Inches || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
            {
                unitsSuffix = UnitsConverter.FeetCaption;
            }
            else if (CurrentLinearUnits == UnitsEnum.Meters)
            {
                unitsSuffix = UnitsConverter.MetersCaption;
            }
            else if (CurrentLinearUnits == UnitsEnum.Millimeters)
            {
                unitsSuffix = UnitsConverter.MillimetersCaption;
            }
        }
        else if (valueType == AttribBase.ValueType.DoubleAngle)
        {
            if (UnitsConverter.CurrentAngularUnits == AngularUnitsEnum.Degrees)
            {
                unitsSuffix = UnitsConverter.DegreesCaption;
            }
            else if (UnitsConverter.CurrentAngularUnits == AngularUnitsEnum.Radians)
            {
                unitsSuffix = UnitsConverter.RadiansCaption;
            }
        }
        else if (valueType == AttribBase.ValueType.DoubleArea)
        {
            if (CurrentLinearUnits == UnitsEnum.Feet_And_Inches || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
            {
                unitsSuffix = UnitsConverter.SqrFeetCaption;
            }
            else if (CurrentLinearUnits == UnitsEnum.Meters || CurrentLinearUnits == UnitsEnum.Millimeters)
            {
                unitsSuffix = UnitsConverter.SqrMetersCaption;
            }
        }
        else if (valueType == AttribBase.ValueType.DoubleVolume)
        {
            if (CurrentLinearUnits == UnitsEnum.Feet_And_Inches || CurrentLinearUnits == UnitsEnum.Decimal_Feet)
            {
                unitsSuffix = UnitsConverter.CubFeetCaption;
            }
            else if (CurrentLinearUnits == UnitsEnum.Meters || CurrentLinearUnits == UnitsEnum.Millimeters)
            {
                unitsSuffix = UnitsConverter.CubMetersCaption;
            }
        }

        return unitsSuffix;
    }

    /// <summary>
    /// Extension form that supplies the live linear units setting.
    /// </summary>
    public static string GetCurrentUnitsSuffix(this AttribBase.ValueType valueType)
    {
        return GetCurrentUnitsSuffix(valueType, UnitsConverter.CurrentLinearUnits);

    }
}
