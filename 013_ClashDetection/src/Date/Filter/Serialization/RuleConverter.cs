/*
 * Connects the date filter rules to Json.NET. Writing goes to a RuleWriter that each rule drives
 * by calling its own overload, and reading goes to a RuleReader that picks the rule class from the
 * type field.
 */
using Newtonsoft.Json;
using System;

namespace Date.Filter.Serialization
{
    public class RuleConverter : JsonConverter<IDateFilterRule>
    {
        /// <summary>
        /// Absolute dates are written and parsed with this day-month-year pattern, so no time of
        /// day is kept in JSON.
        /// </summary>
        public const string DateFormat = "dd-MM-yyyy";

        public const string TypeKey = "type";
        public const string DaysKey = "days";
        public const string IncludeNowKey = "includeNow";
        public const string DateKey = "date";
        public const string Date2Key = "date2";
        public const string IsRelativeKey = "isRelative";
        public const string ValueKey = "value";
        public const string UnitsKey = "units";

        public override void WriteJson(JsonWriter writer, IDateFilterRule value, JsonSerializer serializer)
        {
            var ruleWriter = new RuleWriter(writer);
            value.WriteInto(ruleWriter);
        }

        public override IDateFilterRule ReadJson(JsonReader reader, Type objectType, IDateFilterRule existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var ruleReader = new RuleReader();
            return ruleReader.Read(reader, serializer);
        }
    }
}
