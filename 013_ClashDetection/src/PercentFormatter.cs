using System;

//http://msdn.microsoft.com/en-us/library/74c3cx2e.aspx?cs-save-lang=1&cs-lang=csharp
public class PercentFormatter : IFormatProvider, ICustomFormatter
{
    /// <summary>
    /// ICustomFormatter.Format implementation.
    /// </summary>
    public string Format(string format, object arg, IFormatProvider formatProvider)
    {
        // Check whether this is an appropriate callback
        if (arg == null || arg is string)
        {
            var sArg = arg as string;
            // Appends a percent sign to string arguments only; null or empty strings are returned
            // unchanged, so no bare "%" appears.
            return (string.IsNullOrEmpty(sArg)) ? sArg : string.Format("{0}%", sArg);
        }
        else if (arg is IFormattable)
        {
            // Non-string formattable values keep their normal formatting and get no percent sign.
            return ((IFormattable)arg).ToString(format, formatProvider);
        }
        else
        {
            // Any other non-null value uses its default string form.
            return arg.ToString();
        }
    }

    public object GetFormat(Type formatType)
    {
        // Supplies itself only as a custom formatter, so string.Format sends every argument
        // through Format.
        return (formatType == typeof(ICustomFormatter)) ? this : null;
    }
}
