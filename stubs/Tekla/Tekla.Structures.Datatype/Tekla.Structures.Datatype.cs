// Stand-in for the Tekla Structures API assembly Tekla.Structures.Datatype (no Tekla here): a
// distance in millimetres shown in the model's current unit.
using System;
using System.Globalization;

namespace Tekla.Structures.Datatype
{
    public struct Distance
    {
        public enum UnitType { Millimeter, Centimeter, Meter, Inch, Foot, INCH = Inch, FOOT = Foot }

        // The unit that the user has chosen for showing lengths.
        public static UnitType CurrentUnitType { get; set; } = UnitType.Millimeter;

        public double Millimeters { get; set; }

        public Distance(double millimeters) { Millimeters = millimeters; }

        public double ConvertTo(UnitType unit)
        {
            switch (unit)
            {
                case UnitType.Centimeter: return Millimeters / 10;
                case UnitType.Meter: return Millimeters / 1000;
                case UnitType.Inch: return Millimeters / 25.4;
                case UnitType.Foot: return Millimeters / 304.8;
                default: return Millimeters;
            }
        }

        public string ToDecimalString() => ConvertTo(CurrentUnitType).ToString("0.##", CultureInfo.InvariantCulture);

        // Feet, inches and sixteenths of an inch: 1000 mm is 3'-3 3/8".
        public string ToFractionalFeetAndInchesString()
        {
            long sixteenths = (long)Math.Round(Math.Abs(Millimeters) / 25.4 * 16);
            long feet = sixteenths / (12 * 16), inches = sixteenths % (12 * 16) / 16, rest = sixteenths % 16;
            string frac = "";
            if (rest != 0)
            {
                long den = 16;
                while (rest % 2 == 0) { rest /= 2; den /= 2; }
                frac = " " + rest + "/" + den;
            }
            return (Millimeters < 0 ? "-" : "") + (feet != 0 ? feet + "'-" : "") + inches + frac + "\"";
        }
    }
}
