/*
 * Turns the cosine stored for a ruler measurement into slope text in the unit chosen in the
 * current settings. GetSlopeText first handles the near-level and zero cases. It then hands the
 * value to one private converter per unit, and each converter recovers the angle with Acos or Asin
 * and formats it.
 */
using aux;
using System;
using System.Globalization;
using UnityEngine;

public static class RulerMesurment
{
    public enum LabelMode
    {
        RULER,
        MAP
    }

    /// <summary>
    /// Cosines at or above this value count as level, so GetSlopeText returns no slope text for
    /// them.
    /// </summary>
    private const float SlopeThreshold = 0.99999f;

    public static string GetSlopeText(float cosValue)
    {
        if (cosValue >= SlopeThreshold)
        {
            return String.Empty;
        }

        if (cosValue == 0)
        {
            return aux.UserText.NoSlope;
        }

        var currentSettings = Singleton<SettingsService>.Instance.CurrentSettings;

        switch (currentSettings.SlopeUnits)
        {
            case settings.SlopeUnitsEnum.Rise1000:
                return ConvertToRise1000(cosValue);

            case settings.SlopeUnitsEnum.Degrees:
                return ConvertToDegrees(cosValue);

            case settings.SlopeUnitsEnum.Percentage:
                return ConvertToPercentage(cosValue);

            case settings.SlopeUnitsEnum.OneToRatio:
                return ConvertTo1ToRatio(cosValue);

            case settings.SlopeUnitsEnum.RatioTo10:
                return ConvertToRatioTo10(cosValue);

            // Any unit not listed above falls back to the raw cosine, formatted in the current
            // culture.
            default:
                return cosValue.ToString(CultureInfo.CurrentCulture);
        }
    }

    private static string ConvertToRise1000(float cosValue)
    {
        float angle = Mathf.Acos(cosValue);
        // Example: a cosine of 0.5 gives an angle of 60° and a tangent of 1.732, so the result is
        // "577 / 1000". The percentage and 10-based converters divide 100 and 10 by the same
        // tangent, giving "58%" and "5.77 : 10"; 1 : ratio shows the tangent itself as "1 : 1.73".
        float rise = 1000f / Mathf.Tan(angle);
        return $"{rise:0} / 1000";
    }

    private static string ConvertToDegrees(float cosValue)
    {
        // This converter uses Asin where the others use Acos, so a cosine of 0.5 gives "30.0°"
        // here.
        float angle = Mathf.Asin(cosValue) * Mathf.Rad2Deg;
        return $"{angle:0.0#}°";
    }

    private static string ConvertToPercentage(float cosValue)
    {
        float angle = Mathf.Acos(cosValue);
        float percentage = 100f / Mathf.Tan(angle);
        return $"{percentage:0}%";
    }

    private static string ConvertTo1ToRatio(float cosValue)
    {
        float angle = Mathf.Acos(cosValue);
        float ratio = Mathf.Tan(angle);
        return $"1 : {ratio:0.##}";
    }

    private static string ConvertToRatioTo10(float cosValue)
    {
        float angle = Mathf.Acos(cosValue);
        float ratio = 10f / Mathf.Tan(angle);
        return $"{ratio:0.##} : 10";
    }
}
