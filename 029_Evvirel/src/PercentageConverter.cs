/*
 * Converter usable straight from XAML as a markup extension. It returns value times parameter
 * percent, e.g. 200 with "25" gives 50.
 */
using System.Windows.Markup;
using System;
using System.Windows.Data;
using System.Globalization;

namespace Evvirel
{
    public class PercentageConverter : MarkupExtension, IValueConverter
    {
        private static PercentageConverter _instance;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The parameter must be an integer string; int.Parse throws on anything else,
            // including null.
            return (System.Convert.ToDouble(value) * (int.Parse(parameter as string))) * 0.01;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Every use shares one lazily created instance.
            return _instance ?? (_instance = new PercentageConverter());
        }
    }
}
