/*
 * Maps numeric locale codes to culture names, and supplies a XAML converter that scales a bound
 * number by a percentage given as the converter parameter. The converter is reached through a
 * markup extension that hands out one shared instance.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;

namespace Evvirel
{
    public static class LocaleUtils
    {

        public const string keyLanguage = "CurrentLanguage_h413354046";
        public const string subKeyDefault = @"Software\Daltalia\Evvirel";

        private static string GetLanguageNameByLocale(int locale)
        {
            // Codes not listed, including 0 and negatives, fall back to neutral English; for
            // example 15 gives de-DE and 7 gives en.
            return locale switch
            {
                6 => "zh-CN",
                14 => "fr-FR",
                15 => "de-DE",
                22 => "ja-JP",
                28 => "pt-PT",
                30 => "ru-RU",
                34 => "es-ES",
                _ => "en",
            };
        }

        public static void InitLocale()
        {

        }
    }

    #region Classes

    public class PercentageConverter : System.Windows.Markup.MarkupExtension, System.Windows.Data.IValueConverter
    {
        private static PercentageConverter _instance;

        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter is a whole-number percent string: value 200 with parameter "25" gives
            // 200 × 25 × 0.01 = 50. A missing or non-integer parameter makes int.Parse throw.
            return System.Convert.ToDouble(value) * int.Parse(parameter as string) * 0.01;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }

        #endregion

        #region MarkupExtension Members

        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // Creates the converter on first use and returns that same instance to every later
            // XAML reference.
            return _instance ?? (_instance = new PercentageConverter());
        }

        #endregion
    }
    #endregion
}
