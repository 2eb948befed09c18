/*
 * Maps length and slope unit enums to display text. Unknown values fall back to "None".
 */
using aux;
using settings;
using ui;

public static class UnitsExtensions
{
    /// <summary>
    /// Returns the key text itself, not a translated string. UnitsEnum.None and any unlisted value
    /// both give "None".
    /// </summary>
    public static string GetLocalizationKey(this UnitsEnum units)
    {
        return units switch
        {
            UnitsEnum.Feet_And_Inches => "Feet and inches",
            UnitsEnum.Decimal_Feet    => "Feet",
            UnitsEnum.Meters          => "Meters",
            UnitsEnum.Millimeters     => "Millimeters",
            UnitsEnum.None            => "None",
            _                         => "None",
        };
    }

    /// <summary>
    /// Unlike the length overload, listed values are passed through UserText.GetLocalizedString.
    /// The fallback "None" is returned untranslated.
    /// </summary>
    public static string GetLocalizationKey(this SlopeUnitsEnum units)
    {
        return units switch
        {
            SlopeUnitsEnum.Degrees    => UserText.GetLocalizedString("Degrees"),
            SlopeUnitsEnum.RatioTo10  => UserText.GetLocalizedString("Ratio:10"),
            SlopeUnitsEnum.OneToRatio => UserText.GetLocalizedString("1:Ratio"),
            SlopeUnitsEnum.Percentage => UserText.GetLocalizedString("Percentage"),
            SlopeUnitsEnum.Rise1000 => UserText.GetLocalizedString("Rise/1000"),
            _                         => "None",
        };
    }
}
