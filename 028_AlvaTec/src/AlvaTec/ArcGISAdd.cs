// New in the build: the locale ids that App.GetLanguageNameByLocale switches on, with the values of
// Evvirel.LocaleUtils (the language setting CurrentLanguage_h413354046 holds one of them).
namespace AlvaTec
{
    public static class ArcGISAdd
    {
        public enum VSMLocale
        {
            VSM_Locale_ChinaPRC = 6,
            VSM_Locale_France = 14,
            VSM_Locale_Germany = 15,
            VSM_Locale_Japan = 22,
            VSM_Locale_Portugal = 28,
            VSM_Locale_Russian = 30,
            VSM_Locale_Spain = 34,
        }
    }
}
