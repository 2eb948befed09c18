/*
 * Page-units input that routes parsing, formatting and decimal-feet conversion for ePageUnits to
 * the Measurement2D helpers.
 */
using System;
using UnityEngine;

namespace Measurements2D
{
    [Serializable]
    public class CalibrationDialogPageUnitsInput : CalibrationDialogBaseUnitsInput<ePageUnits>
    {
        protected override double ConvertDecimalFeetToUnits(double decimalFeetValue, ePageUnits units) =>
            Measurement2DUnitsConverter.FromDecimalFeet(decimalFeetValue, units);

        protected override double ConvertUnitsToDecimalFeet(double valueInSpecifiedUnits, ePageUnits units) =>
            Measurement2DUnitsConverter.ToDecimalFeet(valueInSpecifiedUnits, units);

        protected override string FormatValue(double valueInSpecifiedUnits, ePageUnits units) =>
            Measurement2DUnitsConverter.FormatPageSegmentToInputString(valueInSpecifiedUnits, units);

        /// <summary>
        /// Parsing follows the page segment length rules for the given units. A false result leaves
        /// the input's value null.
        /// </summary>
        protected override bool TryParseValue(string inputStr, ePageUnits units, out double valueInSpecifiedUnits) =>
            Measurement2DValueParser.TryParsePageSegmentLength(inputStr, units, out valueInSpecifiedUnits);

        protected override bool IsSame(ePageUnits units, ePageUnits other) =>
            units == other;
    }
}
