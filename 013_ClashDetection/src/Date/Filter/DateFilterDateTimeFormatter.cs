/*
 * Formats a DateTime for the filter view as a two-digit day, an abbreviated month name and a
 * four-digit year, in the current localization culture.
 */
using UnityEngine;

namespace Date.Filter
{
    public static class DateFilterDateTimeFormatter
    {
        public static string ToFilterViewDateString(this System.DateTime dt)
        {
            var loc = Daltalia.Localization.LocalizationImpl.Instance;
            return dt.ToString("dd/MMM/yyyy", loc.currentCulture);
        }
    }
}
