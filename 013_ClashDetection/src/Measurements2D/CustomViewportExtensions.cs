/*
 * Supplies lookups and captions for viewport scales and units as extension methods. Each preset
 * maps to a ratio in presetScaleValues, which is built on first use, and to a display string in
 * presetCaptions; ScaleValue multiplies by the ratio and GetCaption formats the preset. Custom
 * scales get either an exact page = scene caption or an approximate 1:N one from GetScaleValue,
 * depending on how many decimals their values print with. Unit enums map to localized long names
 * and to fixed short abbreviations, with null for any member not listed.
 */
using System.Collections.Generic;
using aux;

namespace Measurements2D
{
    public static class CustomViewportExtensions
    {
        /// <summary>
        /// Backing field for the lazily built ratio table; stays null until presetScaleValues is
        /// first read.
        /// </summary>
        private static Dictionary<ePresetScale, double> _presetScaleValues;
        
        
        /// <summary>
        /// Yields the preset keys in the dictionary's enumeration order, building the table if
        /// needed.
        /// </summary>
        public static IEnumerable<ePresetScale> PresetScalesOrdered => presetScaleValues.Keys;


        private static Dictionary<ePresetScale, double> presetScaleValues
        {
            get
            {
                if (_presetScaleValues == null)
                {
                    // Each value is scene length per unit of page length. Metric presets use the
                    // denominator directly; imperial ones divide one foot, 12 inches, by the
                    // drawing length, e.g. 1/4 inch gives 48 and 1 inch to 10 feet gives 120.
                    _presetScaleValues = new Dictionary<ePresetScale, double>()
                    {
                        [ePresetScale.OneTo10] = 10,
                        [ePresetScale.OneTo20] = 20,
                        [ePresetScale.OneTo50] = 50,
                        [ePresetScale.OneTo100] = 100,
                        [ePresetScale.OneTo200] = 200,
                        [ePresetScale.OneTo250] = 250,
                        [ePresetScale.OneTo500] = 500,
                        [ePresetScale.OneTo1000] = 1000,
                        [ePresetScale.One32ndInchToOneFoot] = 384,
                        [ePresetScale.One16thInchToOneFoot] = 192,
                        [ePresetScale.Three32ndInchToOneFoot] = 128,
                        [ePresetScale.One8thInchToOneFoot] = 96,
                        [ePresetScale.Three16thInchToOneFoot] = 64,
                        [ePresetScale.QuarterInchToOneFoot] = 48,
                        [ePresetScale.Three8thInchToOneFoot] = 32,
                        [ePresetScale.HalfInchToOneFoot] = 24,
                        [ePresetScale.ThreeQuartersInchToOneFoot] = 16,
                        [ePresetScale.OneInchToOneFoot] = 12,
                        [ePresetScale.OneAndHalfInchToOneFoot] = 8,
                        [ePresetScale.OneInchTo10Feet] = 120,
                        [ePresetScale.OneInchTo20Feet] = 240,
                        [ePresetScale.OneInchTo30Feet] = 360,
                        [ePresetScale.OneInchTo40Feet] = 480,
                        [ePresetScale.OneInchTo50Feet] = 600,
                        [ePresetScale.OneInchTo60Feet] = 720,
                        [ePresetScale.OneInchTo70Feet] = 840,
                        [ePresetScale.OneInchTo80Feet] = 960,
                        [ePresetScale.OneInchTo90Feet] = 1080,
                        [ePresetScale.OneInchTo100Feet] = 1200,
                    };
                }
                return _presetScaleValues;
            }
        }
        
        
        /// <summary>
        /// Captions live in a table separate from the ratios, so a preset needs an entry in both
        /// for ScaleValue and GetCaption to work.
        /// </summary>
        private static Dictionary<ePresetScale, string> presetCaptions = new Dictionary<ePresetScale, string>()
        {
            [ePresetScale.OneTo10] = "1:10",
            [ePresetScale.OneTo20] = "1:20",
            [ePresetScale.OneTo50] = "1:50",
            [ePresetScale.OneTo100] = "1:100",
            [ePresetScale.OneTo200] = "1:200",
            [ePresetScale.OneTo250] = "1:250",
            [ePresetScale.OneTo500] = "1:500",
            [ePresetScale.OneTo1000] = "1:1000",
            [ePresetScale.One32ndInchToOneFoot] = "1/32\" = 1'",
            [ePresetScale.One16thInchToOneFoot] = "1/16\" = 1'",
            [ePresetScale.Three32ndInchToOneFoot] =  "3/32\" = 1'",
            [ePresetScale.One8thInchToOneFoot] = "1/8\" = 1'",
            [ePresetScale.Three16thInchToOneFoot] = "3/16\" = 1'",
            [ePresetScale.QuarterInchToOneFoot] = "1/4\" = 1'",
            [ePresetScale.Three8thInchToOneFoot] = "3/8\" = 1'",
            [ePresetScale.HalfInchToOneFoot] = "1/2\" = 1'",
            [ePresetScale.ThreeQuartersInchToOneFoot] = "3/4\" = 1'",
            [ePresetScale.OneInchToOneFoot] = "1\" = 1'",
            [ePresetScale.OneAndHalfInchToOneFoot] = "1 1/2\" = 1'",
            [ePresetScale.OneInchTo10Feet] = "1\" = 10'",
            [ePresetScale.OneInchTo20Feet] = "1\" = 20'",
            [ePresetScale.OneInchTo30Feet] = "1\" = 30'",
            [ePresetScale.OneInchTo40Feet] = "1\" = 40'",
            [ePresetScale.OneInchTo50Feet] = "1\" = 50'",
            [ePresetScale.OneInchTo60Feet] = "1\" = 60'",
            [ePresetScale.OneInchTo70Feet] = "1\" = 70'",
            [ePresetScale.OneInchTo80Feet] = "1\" = 80'",
            [ePresetScale.OneInchTo90Feet] = "1\" = 90'",
            [ePresetScale.OneInchTo100Feet] = "1\" = 100'",
        };
        
        
        public static string GetCaption(this ePresetScale preset)
        {
            if (presetCaptions.TryGetValue(preset, out string value))
            {
                return value;
            }
            UnityEngine.Debug.LogErrorFormat("Caption not specified for preset: {0}", preset);
            return null;
        }
        
        
        public static string GetCaption(this CustomScale scale)
        {
            // More than two printed decimals in either value switches to an approximate caption
            // whose ratio is rounded to a whole number by {0:0}, e.g. a page value of 1.125 has
            // three decimals; otherwise both sides are formatted with their units.
            if (GetCountOfNumbersAfterDecimalSeparator(scale.PageValue) > 2 ||
                GetCountOfNumbersAfterDecimalSeparator(scale.SceneValue) > 2)
            {
                return string.Format("≈1:{0:0}", scale.GetScaleValue());
            }
            
            return string.Format("{0} = {1}", 
                Measurement2DUnitsConverter.FormatPageSegmentToString(scale.PageValue, scale.PageUnits),
                Measurement2DUnitsConverter.FormatSceneSegmentToString(scale.SceneValue, scale.SceneUnits));
        }
        
        
        public static int GetCountOfNumbersAfterDecimalSeparator(double value)
        {
            // The current culture is used both to print the number and to find its separator, so
            // the count also works on comma-decimal locales.
            string decimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            string valueStr = value.ToString();
            // Example: 2.5 prints as 2.5, the separator is at index 1 and one character follows,
            // so the count is 1; a value printed in exponent form such as 1E-05 has no separator
            // and counts 0.
            int pointIndex = valueStr.IndexOf(decimalSeparator);
            if (pointIndex > -1)
            {
                return valueStr.Substring(pointIndex+1).Length;
            }

            return 0;
        }
        
        
        /// <summary>
        /// Multiplies a page length by the preset's ratio, e.g. OneTo100 turns 2 into 200.
        /// </summary>
        public static double ScaleValue(this ePresetScale preset, double value)
        {
            double scaleValue = 1;
            // On a miss TryGetValue resets scaleValue to 0, so an unknown preset logs an error and
            // the method returns 0.
            if (presetScaleValues.TryGetValue(preset, out scaleValue) == false)
            {
                UnityEngine.Debug.LogError(string.Format("Scale value not specified for preset: {0}", preset));
            }
            return value * scaleValue;
        }
        
        
        public static string GetCaption(this ePageUnits units)
        {
            string caption = null;
            switch (units)
            {
                case ePageUnits.Millimeters:
                    caption = "Millimeters";
                    break;
                case ePageUnits.Inches:
                    caption = "Inches";
                    break;
            }

            // Long names are English keys passed through GetLocalizedString; units with no case
            // give null.
            return string.IsNullOrEmpty(caption) ? null : caption.GetLocalizedString();
        }
        
        
        public static string GetCaption(this eSceneUnits units)
        {
            string caption = null;
            switch (units)
            {
                case eSceneUnits.Millimeters:
                    caption = "Millimeters";
                    break;
                case eSceneUnits.Meters:
                    caption = "Meters";
                    break;
                case eSceneUnits.DecimalFeet:
                    caption = "Feet";
                    break;
                case eSceneUnits.FeetAndInches:
                    caption = "Feet and inches";
                    break;
                case eSceneUnits.Inches:
                    caption = "Inches";
                    break;
            }
            
            return string.IsNullOrEmpty(caption) ? null : caption.GetLocalizedString();
        }


        public static string GetShortCaption(this ePageUnits units)
        {
            // Abbreviations are returned without localization, unlike GetCaption.
            switch (units)
            {
                case ePageUnits.Millimeters:
                    return "mm";
                case ePageUnits.Inches:
                    return "in";
            }
            
            return null;
        }
        
        
        public static string GetShortCaption(this eSceneUnits units)
        {
            switch (units)
            {
                case eSceneUnits.Millimeters:
                    return "mm";
                case eSceneUnits.Meters:
                    return "m";
                case eSceneUnits.DecimalFeet:
                    return "ft";
                case eSceneUnits.FeetAndInches:
                    // FeetAndInches joins both abbreviations into "ft in".
                    return $"{"ft"} {"in"}";
                case eSceneUnits.Inches:
                    return "in";
            }
            
            return null;
        }
        
        
        public static double GetScaleValue(this CustomScale scale)
        {
            // Both lengths go through the same ToDecimalFeet conversion before dividing, so the
            // result is scene length per page length; because this is double division, a page
            // length that converts to 0 gives infinity or NaN instead of throwing.
            double sceneDecimalFeet = Measurement2DUnitsConverter.ToDecimalFeet(scale.SceneValue, scale.SceneUnits);
            double pageDecimalFeet = Measurement2DUnitsConverter.ToDecimalFeet(scale.PageValue, scale.PageUnits);
            return sceneDecimalFeet / pageDecimalFeet;
        }
    }
}
