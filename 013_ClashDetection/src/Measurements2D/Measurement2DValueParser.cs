/*
 * Parses length text typed by the user into page or scene units, picking a parser by unit. Metric
 * units and decimal feet use a plain number parse, inches use the inch-part parser, and
 * feet-and-inches use the feet-and-inch parser. Each method returns false and leaves the output at
 * zero when parsing fails or the units are unknown.
 */
using markup;
using settings;

namespace Measurements2D
{
    public class Measurement2DValueParser
    {
        #region parser
        /// <summary>
        /// Parses page units strings as decimal or fraction values (depends from specified units and precision)
        /// </summary>
        public static bool TryParsePageSegmentLength(string strValue, ePageUnits units, out double valueInPageUnits)
        {
            bool parsed = false;
            valueInPageUnits = 0;
            if (units == ePageUnits.Millimeters)
            {
                parsed = DoubleParser.TryParse(strValue, out valueInPageUnits);
            }
            else if (units == ePageUnits.Inches)
            {
                double tempResult;
                // The inch-part result is multiplied by 12 before it becomes the page value, so a
                // parsed 0.5 returns 6. On failure the output stays 0.
                parsed = InchPartsToDoubleParser.TryParse(strValue, out tempResult);
                if (parsed)
                {
                    valueInPageUnits = tempResult * 12;
                }
            }
            else
            {
                UnityEngine.Debug.LogErrorFormat("Failed to parse - unknown units {0}", units);
            }
            return parsed;
        }
        
        public static bool TryParseSceneSegmentLength(string strValue, eSceneUnits units, out double valueInSceneUnits)
        {
            bool parsed = false;
            valueInSceneUnits = 0;
            switch (units)
            {
                case eSceneUnits.Millimeters:
                case eSceneUnits.Meters:
                case eSceneUnits.DecimalFeet:
                    // The three decimal units share one plain number parse, with no unit
                    // conversion here.
                    parsed = DoubleParser.TryParse(strValue, out valueInSceneUnits);
                    break;
                case eSceneUnits.Inches:
                    double tempResult;
                    parsed = InchPartsToDoubleParser.TryParse(strValue, out tempResult);
                    if (parsed)
                    {
                        valueInSceneUnits = tempResult * 12;
                    }
                    break;
                case eSceneUnits.FeetAndInches:
                    // Feet and inches are stored without scaling, which matches the converter's
                    // treatment of this unit as decimal feet.
                    parsed = FeetInchPartsToDoubleParser.TryParse(strValue, out valueInSceneUnits);
                    break;
                default:
                    UnityEngine.Debug.LogErrorFormat("Failed to parse - unknown units {0}", units);
                    break;
            }
            return parsed;
        }
        #endregion
    }
}
