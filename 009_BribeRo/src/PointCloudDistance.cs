/*
 * Turns a fixed table of six point-cloud spacing presets into spacing values, display names and
 * indices. UpdateNames reads the linear-units registry setting and builds localized names in feet
 * or millimetres. GetName then serves those names until UpdateNames runs again. GetByIndex and
 * GetClosestDistanceIndex convert between a preset index and the spacing held in the table's
 * second column.
 */
using amazon.lib;
using LocResources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using vim;

namespace BribeRo
{
    public static class PointCloudDistance
    {
        /// <summary>
        /// Index 1 is the 0.02 entry, which matches defaultDistanceBetweenCloudPoints.
        /// </summary>
        public const int DefaultIndex = 1;
        internal const float defaultDistanceBetweenCloudPoints = 0.02f;

        /// <summary>
        /// Each entry holds a resource key, the spacing that is shown with "ft" and returned by
        /// Get, GetByIndex and the closest-match search, and the value that is shown with "mm".
        /// </summary>
        private readonly static (string, double, double)[] pcDistances = {
            ("BestQuality", 0.01, 3.0),
            ("HighQuality", 0.02, 6.0),
            ("GoodQuality", 0.05, 15.0),
            ("Normal", 0.1, 30.0),
            ("HighPerformance", 0.2, 60.0),
            ("BestPerformance", 0.5, 150.0)
        };


        /// <summary>
        /// This stays null until UpdateNames runs, and until then GetName returns an empty string.
        /// </summary>
        private static string[] CurrentPointCloudNames;

        private static string[] MakePointCloudNames(Units units)
        {
            var names = new string[pcDistances.Length];
            int i = 0;
            foreach (var (source, ft, mm) in pcDistances)
            {
                var dist = (units == Units.FEET) ? $"{ft} ft" : $"{mm} mm";
                // A name reads as the localized text for the key followed by a suffix such as "
                // (0.05 ft)" or " (15 mm)".
                names[i++] = Resources.ResourceManager.GetString(source, Resources.Culture) + " (" + dist + ")";
            }
            return names;
        }


        public static IEnumerable<double> Get()
        {
            return pcDistances.Select(a => a.Item2);
        }

        public static void UpdateNames()
        {
            switch (Register.GetIntRegistryValue("LinearUnits_h296641101"))
            {
                case (int)Unit.LinearUnitValue.Millimeter:
                case (int)Unit.LinearUnitValue.Centimeter:
                    CurrentPointCloudNames = MakePointCloudNames(Units.MILLIMETERS);
                    break;
                case (int)Unit.LinearUnitValue.Inch:
                case (int)Unit.LinearUnitValue.FractionalInch:
                // Inch, fractional inch and any other or missing setting all fall back to feet.
                default:
                    CurrentPointCloudNames = MakePointCloudNames(Units.FEET);
                    break;
            }
        }

        public static string GetName(int index)
        {
            return CurrentPointCloudNames?[index] ?? "";
        }

        public static float GetByIndex(int index)
        {
            if (index < 0 || index >= pcDistances.Length)
            {
                Log.Warning($"PointCloudDistance.GetByIndex : invalid index {index}");
                return defaultDistanceBetweenCloudPoints;
            }
            return (float)pcDistances[index].Item2;
        }

        public static int GetClosestDistanceIndex(float pointCloudMinSpacing)
        {
            // Because the test is a strict less-than, the first entry wins a tie. If no entry
            // differs by less than 1000, or the input is NaN, DefaultIndex is returned. For
            // example, 0.07 gives differences of 0.06, 0.05, 0.02 and 0.03, so the result is index
            // 2.
            int index = DefaultIndex;
            double minDiff = 1000;
            int i = 0;
            foreach (var (source, dist, _) in pcDistances)
            {
                if (Math.Abs(dist - pointCloudMinSpacing) < minDiff)
                {
                    minDiff = Math.Abs(dist - pointCloudMinSpacing);
                    index = i;
                }
                ++i;
            }
            return index;
        }
    }
}
