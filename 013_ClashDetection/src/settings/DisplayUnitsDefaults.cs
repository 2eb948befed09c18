
/*
 * Default display units: feet and inches for lengths, degrees for angles, default metric and
 * imperial accuracies, and an accuracy constant named for millimeters.
 */
namespace settings
{
	public class DisplayUnitsDefaults
	{
		public const UnitsEnum defaultLinear = UnitsEnum.Feet_And_Inches;
		public const AngularUnitsEnum defaultAngular = AngularUnitsEnum.Degrees;
		public const MeterAccuracyEnum defaultMeterAccuracy = MeterAccuracyEnum.METER_0001;
		public const FeetAccuracyEnum defaultFeetAccuracy = FeetAccuracyEnum.FEET_INCH_32;
		public const MeterAccuracyEnum millimeterAccuracy = MeterAccuracyEnum.METER_1;
	}
}
