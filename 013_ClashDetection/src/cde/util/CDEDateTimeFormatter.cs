/*
 * Extension that converts a DateTime to local time and formats it through the Markers2 formatter
 * that performs no further conversion, using fixed flags and a space separator.
 */
using System;

namespace cde.util
{
    public static class CDEDateTimeFormatter
    {
        public static string ToCDEDateTimeString(this DateTime DT)
        {
            return Markers2.GetDateTimeStringNoLocalConvert(DT.ToLocalTime(), true, false, " ");
        }
    }
}
