/*
 * Fits the base units input to eSceneUnits. It passes conversion to and from decimal feet, plus
 * formatting, to Measurement2DUnitsConverter, and passes parsing to Measurement2DValueParser.
 */
using System;
using UnityEngine;

namespace Measurements2D
{
	[Serializable]
	public class CalibrationDialogSceneUnitsInput : CalibrationDialogBaseUnitsInput<eSceneUnits>
	{
		protected override double ConvertDecimalFeetToUnits( double decimalFeetValue, eSceneUnits units )
		{
			return Measurement2DUnitsConverter.FromDecimalFeet( decimalFeetValue, units );
		}

		protected override double ConvertUnitsToDecimalFeet( double valueInSpecifiedUnits, eSceneUnits units )
		{
			return Measurement2DUnitsConverter.ToDecimalFeet( valueInSpecifiedUnits, units );
		}

		protected override string FormatValue( double valueInSpecifiedUnits, eSceneUnits units )
		{
			return Measurement2DUnitsConverter.FormatSceneSegmentToInputString( valueInSpecifiedUnits, units );
		}

		protected override bool TryParseValue( string inputStr, eSceneUnits units, out double valueInSpecifiedUnits )
		{
			// The parser's success flag is returned as is, with the parsed value in the specified
			// units as the out value.
			return Measurement2DValueParser.TryParseSceneSegmentLength( inputStr, units, out valueInSpecifiedUnits );
		}

		protected override bool IsSame( eSceneUnits units, eSceneUnits other )
		{
			// Units count as the same only when their enum values are equal.
			return units == other;
		}
	}
}
