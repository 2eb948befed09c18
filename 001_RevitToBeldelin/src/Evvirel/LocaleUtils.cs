/*
 * Holds two string constants, a path-like subkey and a value name, and a private switch that turns
 * an integer code into a culture name.
 */
namespace Evvirel
{
    public static class LocaleUtils
    {
        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = "Software\\Daltalia\\Evvirel";

        /// <summary>
        /// Only the seven listed codes map to a specific culture: for example 15 gives "de-DE",
        /// while 7 or any other unlisted code gives "en".
        /// </summary>
        private static string GetLanguageNameByLocale(int locale)
        {
            switch (locale)
            {
                case 6:
                    return "zh-CN";
                case 14:
                    return "fr-FR";
                case 15:
                    return "de-DE";
                case 22:
                    return "ja-JP";
                case 28:
                    return "pt-PT";
                case 30:
                    return "ru-RU";
                case 34:
                    return "es-ES";
                default:
                    return "en";
            }
        }

        public static void InitLocale()
        {
        }
    }
}
