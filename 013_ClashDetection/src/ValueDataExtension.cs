/*
 * Turns ValueData into display text through UnitsConverter, either one value at a time or as a
 * list joined into one capped, multi-line string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

public static class ValueDataExtension
{
    public static string FormString(this List<ValueData> list, int maxVisibleItemCount = 9)
    {
        // A null or empty list returns null, not an empty string.
        if (list == null || list.Count == 0)
            return null;

        // The caller's list is sorted in place, so its order changes as a side effect.
        list.Sort(ValueData.Compare);
        string separator = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
        // Each item goes on its own line after the culture's list separator.
        separator += "\n";

        StringBuilder builder = new StringBuilder("");
        builder.Append(GetCaption(list[0]));
        int visibleCount = list.Count > maxVisibleItemCount ? maxVisibleItemCount : list.Count;
        for (int i = 1; i < visibleCount; i++)
        {
            builder.Append(separator);
            builder.Append(GetCaption(list[i]));
        }

        // With 12 values and the default cap of 9, nine captions are written, then the
        // AndXMoreFormat text for 3, then "...".
        if (visibleCount < list.Count)
        {
            int hiddenCount = list.Count - visibleCount;
            builder.Append(separator);
            builder.AppendFormat(aux.UserText.AndXMoreFormat, hiddenCount);
            builder.Append("...");
        }

        return builder.ToString();
    }

    public static string GetCaption(this ValueData data)
    {
        if (data != null)
            return UnitsConverter.FormatValueToString(data.Value);

        return string.Empty;
    }

    public static string GetInputCaption(this ValueData data)
    {
        if (data != null)
            return UnitsConverter.FormatValueToInputString(data.Value);

        return string.Empty;
    }
}
