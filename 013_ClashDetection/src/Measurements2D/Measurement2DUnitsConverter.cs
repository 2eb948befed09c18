/*
 * Converts lengths between decimal feet and page or scene units, and formats those lengths as
 * text. Decimal feet is the shared unit: a value moves between unit systems by ToDecimalFeet
 * followed by FromDecimalFeet. Every conversion and suffix lookup that meets an unknown unit logs
 * an error and returns zero or null instead of throwing. Formatting passes through to
 * UnitsConverter with an accuracy chosen for each unit. The input-string variants differ from the
 * display ones only in leaving out the unit suffix.
 */
using markup;
using settings;

namespace Measurements2D
{
    public class Measurement2DUnitsConverter
    {

        /// <summary>
        /// These are the finest accuracies used in formatting, one for decimal values and one for
        /// feet-and-inches fractions.
        /// </summary>
        private const MeterAccuracyEnum maxDecimalPrecision = MeterAccuracyEnum.METER_0000001;
        private const FeetAccuracyEnum maxFractionPrecision = FeetAccuracyEnum.FEET_INCH_256;

        #region conversion
        /// <summary>
        /// Unit agnostic value (IN DECIMAL FEET) to page units
        /// </summary>
        public static double FromDecimalFeet(double decimalFeetValue, ePageUnits units)
        {
            // Unknown page units leave this at zero after the error is logged, so callers get 0
            // rather than an exception.
            double converted = 0;
            if (units == ePageUnits.Inches)
            {
                // One foot is 12 inches or 304.8 millimetres; for example, 2.5 ft gives 30 in or
                // 762 mm.
                converted = decimalFeetValue * 12;
            }
            else if (units == ePageUnits.Millimeters)
            {
                converted = decimalFeetValue * 304.8;
            }
            else
            {
                UnityEngine.Debug.LogErrorFormat("Failed to convert - unknown page units: {0}", units);
            }
            return converted;
        }

        public static double FromDecimalFeet(double decimalFeetValue, eSceneUnits units)
        {
            double converted = 0;
            if (units == eSceneUnits.Millimeters)
            {
                // Scene millimetres are rounded to whole numbers, so 1.5 ft is 457.2 mm and
                // returns 457. ToDecimalFeet does not round, so 457 mm converts back to about
                // 1.4993 ft rather than 1.5.
                converted = System.Math.Round(decimalFeetValue * 304.8);
            }
            else if (units == eSceneUnits.Meters)
            {
                // A foot is 0.3048 m, so 10 ft gives 3.048 m.
                converted = decimalFeetValue * 0.3048;
            }
            else if (units == eSceneUnits.DecimalFeet || units == eSceneUnits.FeetAndInches)
            {
                // Feet-and-inches scene values keep the decimal feet number unchanged; only their
                // formatting differs.
                converted = decimalFeetValue;
            }
            else if (units == eSceneUnits.Inches)
            {
                converted = decimalFeetValue * 12;
            }
            else
            {
                UnityEngine.Debug.LogErrorFormat("Failed to convert - unknown scene units: {0}", units);
            }
            return converted;
        }
        
        /// <summary>
        /// Page units to unit agnostic value in Decimal Feet
        /// </summary>
        public static double ToDecimalFeet(double valueInSpecifiedUnits, ePageUnits units)
        {
            double converted = 0;
            if (units == ePageUnits.Inches)
            {
                // This is the inverse of FromDecimalFeet: 30 in / 12 = 2.5 ft, and 762 mm / 304.8
                // = 2.5 ft.
                converted = valueInSpecifiedUnits / 12;
            }
            else if (units == ePageUnits.Millimeters)
            {
                converted = valueInSpecifiedUnits / 304.8;
            }
            else
            {
                UnityEngine.Debug.LogErrorFormat("Failed to convert - unknown page units: {0}", units);
            }
            return converted;
        }

        public static double ToDecimalFeet(double valueInSpecifiedUnits, eSceneUnits units)
        {
            double converted = 0;
            if (units == eSceneUnits.Millimeters)
            {
                converted = valueInSpecifiedUnits / 304.8;
            }
            else if (units == eSceneUnits.Meters)
            {
                // Dividing by 0.3048 turns 3.048 m into 10 ft.
                converted = valueInSpecifiedUnits / 0.3048;
            }
            else if (units == eSceneUnits.DecimalFeet || units == eSceneUnits.FeetAndInches)
            {
                converted = valueInSpecifiedUnits;
            }
            else if (units == eSceneUnits.Inches)
            {
                converted = valueInSpecifiedUnits / 12;
            }
            else
            {
                UnityEngine.Debug.LogErrorFormat("Failed to convert - unknown scene units: {0}", units);
            }
            return converted;
        }
        #endregion
        #region string formatting and parsing
        public static string FormatPageSegmentToString(double valueInSpecifiedUnits, ePageUnits units)
        {
            // The display form appends the unit suffix, such as "mm" or "in".
            return FormatPageSegmentToString(valueInSpecifiedUnits, units, true);
        }
        
        public static string FormatSceneSegmentToString(double valueInSpecifiedUnits, eSceneUnits units)
        {
            return FormatSceneSegmentToString(valueInSpecifiedUnits, units, true);
        }
        

        public static string FormatPageSegmentToInputString(double valueInSpecifiedUnits, ePageUnits units)
        {
            // This gives the same number formatting as the display form, but with a null suffix.
            return FormatPageSegmentToString(valueInSpecifiedUnits, units, false);
        }

        public static string FormatSceneSegmentToInputString(double valueInSpecifiedUnits, eSceneUnits units)
        {
            return FormatSceneSegmentToString(valueInSpecifiedUnits, units, false);
        }

        
        public static string FormatPageSegmentToString(double valueInSpecifiedUnits, ePageUnits units, bool useUnitsSuffix)
        {
            string unitSuffix = useUnitsSuffix ? GetPageUnitsSuffix(units) : null;
            // Page lengths always use the finest decimal accuracy, whatever their units.
            return UnitsConverter.FormatDoubleToString(valueInSpecifiedUnits, MeterAccuracyEnum.METER_0000001, unitSuffix);
        }
        
        public static string FormatSceneSegmentToString(double valueInSpecifiedUnits, eSceneUnits units, bool useDecimalUnitsSuffix)
        {
            string unitSuffix = useDecimalUnitsSuffix ? GetSceneUnitsSuffix(units) : null;
            // Scene millimetres use whole-number accuracy, which matches the rounding in
            // FromDecimalFeet; every other decimal unit uses the finest accuracy.
            MeterAccuracyEnum accuracy = units == eSceneUnits.Millimeters ?
                MeterAccuracyEnum.METER_1 :
                (MeterAccuracyEnum) maxDecimalPrecision;

            if (units == eSceneUnits.FeetAndInches)
            {
                // Feet and inches go through length formatting with inch fractions. This path
                // ignores both the suffix flag and the accuracy chosen above.
                return UnitsConverter.FormatLengthToString(valueInSpecifiedUnits, UnitsEnum.Feet_And_Inches, (MeterAccuracyEnum) maxDecimalPrecision, (FeetAccuracyEnum) maxFractionPrecision, false);
            }
            return UnitsConverter.FormatDoubleToString(valueInSpecifiedUnits, accuracy, unitSuffix);
        }

        private static string GetPageUnitsSuffix(ePageUnits pageUnits)
        {
            // The suffix stays null for unknown units, so no suffix is added after the error is
            // logged.
            string unitsSuffix = null;
            switch (pageUnits)
            {
                case ePageUnits.Millimeters:
                    unitsSuffix = "mm";
                    break;
                case ePageUnits.Inches:
                    unitsSuffix = "in";
                    break;
                default:
                    UnityEngine.Debug.LogErrorFormat("Failed to get units suffix - unknown page units: {0}", pageUnits);
                    break;
            }
            return unitsSuffix;
        }

        private static string GetSceneUnitsSuffix(eSceneUnits sceneUnits)
        {
            string unitsSuffix = null;
            switch (sceneUnits)
            {
                case eSceneUnits.Millimeters:
                    unitsSuffix = "mm";
                    break;
                case eSceneUnits.Meters:
                    unitsSuffix = "m";
                    break;
                // Both feet forms share the "ft" suffix.
                case eSceneUnits.DecimalFeet:
                case eSceneUnits.FeetAndInches:
                    unitsSuffix = "ft";
                    break;
                case eSceneUnits.Inches:
                    unitsSuffix = "in";
                    break;
                default:
                    UnityEngine.Debug.LogErrorFormat("Failed to get units suffix - unknown scene units: {0}", sceneUnits);
                    break;
            }
            return unitsSuffix;
        }
        #endregion
    }
}
