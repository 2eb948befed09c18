/*
 * Serializes date filter rules and their dates to Json.NET output by double dispatch. A rule calls
 * WriteInto with this writer, which selects the explicit IRuleWriter overload for its class, and
 * each date in turn calls Write with the same object through IDateDataWriter. Every rule becomes
 * one JSON object with a type field plus the fields its type needs, and each date becomes a nested
 * object with an isRelative flag and a value. The private helpers pair each property name from
 * RuleConverter with its value, so the key names stay in step with RuleReader.
 */
using Newtonsoft.Json;

namespace Date.Filter.Serialization
{
    public class RuleWriter : IRuleWriter, IDateDataWriter
    {
        /// <summary>
        /// The single output writer is shared by all calls, and each overload writes a complete
        /// object at its current position.
        /// </summary>
        private JsonWriter writer;

        public RuleWriter(JsonWriter writer)
        {
            this.writer = writer;
        }

        void IRuleWriter.Write(NotSetRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.NotSet);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(BeforeNowRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.BeforeNow);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Relative-day rules write only their offset, not their derived dates, so reading rebuilds
        /// the dates by running the constructor again with the same offset.
        /// </summary>
        void IRuleWriter.Write(WithinLastNDaysRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.WithinLastNDays);
            WriteDays(rule.DaysOffset);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(InNDaysFromNowRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.InNDaysFromNow);
            WriteDays(rule.DaysOffset);
            WriteIncludeNow(rule.IncludeNow);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreThanNDaysAgoRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.MoreThanNDaysAgo);
            WriteDays(rule.DaysOffset);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The less-or-equal and strict-more custom rules store their TargetDate, while the others
        /// store FromDate or ToDate; RuleReader passes that one date back to the constructor.
        /// </summary>
        void IRuleWriter.Write(LessOrEqualCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomLessOrEqual);
            WriteDateData(rule.TargetDate);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreOrEqualCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomMoreOrEqual);
            WriteDateData(rule.FromDate);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(EqualCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomEqual);
            WriteDateData(rule.FromDate);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(MoreCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomMore);
            WriteDateData(rule.TargetDate);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(LessCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomLess);
            WriteDateData(rule.ToDate);
            writer.WriteEndObject();
        }

        void IRuleWriter.Write(BetweenCustomRule rule)
        {
            writer.WriteStartObject();
            WriteType(DateFilterRuleType.CustomBetween);
            WriteDateData(rule.FromDate);
            // The second bound goes under date2 so the reader can tell the two dates apart.
            WriteDateData(rule.ToDate, RuleConverter.Date2Key);
            writer.WriteEndObject();
        }

        void IDateDataWriter.Write(AbsoluteDateData dateData)
        {
            writer.WriteStartObject();
            WriteIsRelative(false);
            WriteValue(dateData.Value);
            writer.WriteEndObject();
        }

        void IDateDataWriter.Write(DerivativeDateData dateData)
        {
            writer.WriteStartObject();
            WriteIsRelative(true);
            // A relative date stores an integer offset plus its units instead of a date string.
            WriteValue(dateData.TimeOffset);
            WriteUnits(dateData.TimeOffsetUnits);
            writer.WriteEndObject();
        }

        private void WriteType(DateFilterRuleType type)
        {
            writer.WritePropertyName(RuleConverter.TypeKey);
            writer.WriteValue(type);
        }

        private void WriteDays(int days)
        {
            writer.WritePropertyName(RuleConverter.DaysKey);
            writer.WriteValue(days);
        }

        private void WriteIncludeNow(bool value)
        {
            writer.WritePropertyName(RuleConverter.IncludeNowKey);
            writer.WriteValue(value);
        }

        private void WriteDateData(IDateData dateData)
        {
            WriteDateData(dateData, RuleConverter.DateKey);
        }

        private void WriteDateData(IDateData dateData, string key)
        {
            writer.WritePropertyName(key);

            // The property name is written first, then the date writes its own nested object
            // through the IDateDataWriter overloads of this class.
            dateData.Write(this);
        }

        private void WriteIsRelative(bool value)
        {
            writer.WritePropertyName(RuleConverter.IsRelativeKey);
            writer.WriteValue(value);
        }

        private void WriteUnits(DateDataUnits units)
        {
            writer.WritePropertyName(RuleConverter.UnitsKey);
            writer.WriteValue(units);
        }

        private void WriteValue(System.DateTime value)
        {
            writer.WritePropertyName(RuleConverter.ValueKey);
            // Only the day, month and year are kept, so any time of day in the value is dropped;
            // this matches the format RuleReader parses.
            var date = value.ToString(RuleConverter.DateFormat);
            writer.WriteValue(date);
        }

        private void WriteValue(int value)
        {
            writer.WritePropertyName(RuleConverter.ValueKey);
            writer.WriteValue(value);
        }
    }
}
