/*
 * Rebuilds a date filter rule from JSON by loading the whole object into a token, reading its type
 * field and constructing the matching rule class with the fields that type needs. Day counts and
 * flags are read directly. Dates go through a helper that builds either an offset-based date or an
 * absolute date parsed with the shared day-month-year format. It is the inverse of RuleWriter and
 * depends on the same key names from RuleConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Date.Filter.Serialization
{
    public class RuleReader
    {
        public IDateFilterRule Read(JsonReader reader, JsonSerializer serializer)
        {
            // Reading the full token first lets the type field be found wherever it sits among the
            // properties.
            var token = JToken.ReadFrom(reader);

            var type = token[RuleConverter.TypeKey].ToObject<DateFilterRuleType>(serializer);

            switch (type)
            {
                case DateFilterRuleType.NotSet:
                    return new NotSetRule();
                case DateFilterRuleType.BeforeNow:
                    return new BeforeNowRule();
                case DateFilterRuleType.MoreThanNDaysAgo:
                    return new MoreThanNDaysAgoRule(ReadDays(token, serializer));
                case DateFilterRuleType.WithinLastNDays:
                    return new WithinLastNDaysRule(ReadDays(token, serializer));
                case DateFilterRuleType.InNDaysFromNow:
                    {
                        var n = ReadDays(token, serializer);
                        var includeNow = token[RuleConverter.IncludeNowKey].ToObject<bool>(serializer);
                        return new InNDaysFromNowRule(n, includeNow);
                    }
                case DateFilterRuleType.CustomEqual:
                    return new EqualCustomRule(ReadDateData(token, serializer));
                case DateFilterRuleType.CustomLess:
                    return new LessCustomRule(ReadDateData(token, serializer));
                case DateFilterRuleType.CustomLessOrEqual:
                    return new LessOrEqualCustomRule(ReadDateData(token, serializer));
                case DateFilterRuleType.CustomMore:
                    return new MoreCustomRule(ReadDateData(token, serializer));
                case DateFilterRuleType.CustomMoreOrEqual:
                    return new MoreOrEqualCustomRule(ReadDateData(token, serializer));
                // The second date is read from the date2 key, which is where RuleWriter puts a
                // between rule's ToDate.
                case DateFilterRuleType.CustomBetween:
                    {
                        var date1 = ReadDateData(token, serializer);
                        var date2 = ReadDateData(token, serializer, RuleConverter.Date2Key);
                        return new BetweenCustomRule(date1, date2);
                    }
            }

            // A type value with no case here yields null instead of throwing.
            return null;
        }

        private int ReadDays(JToken token, JsonSerializer serializer)
        {
            return token[RuleConverter.DaysKey].ToObject<int>(serializer);
        }

        private IDateData ReadDateData(JToken token, JsonSerializer serializer)
        {
            return ReadDateData(token, serializer, RuleConverter.DateKey);
        }

        private IDateData ReadDateData(JToken token, JsonSerializer serializer, string key)
        {
            var dateToken = token[key];

            // The isRelative flag decides how value is read: as an integer offset with units, or
            // as a date string.
            var isRelative = dateToken[RuleConverter.IsRelativeKey].ToObject<bool>(serializer);
            var valueToken = dateToken[RuleConverter.ValueKey];

            if (isRelative)
            {
                var n = valueToken.ToObject<int>(serializer);
                var units = dateToken[RuleConverter.UnitsKey].ToObject<DateDataUnits>(serializer);
                return new DerivativeDateData(n, units);
            }
            else
            {
                using (var reader = valueToken.CreateReader())
                {
                    // Turning off automatic date parsing keeps the value as a string, so
                    // ReadAsDateTime parses it with the day-month-year pattern set below.
                    reader.DateParseHandling = DateParseHandling.None;
                    reader.DateTimeZoneHandling = DateTimeZoneHandling.Utc;
                    reader.DateFormatString = RuleConverter.DateFormat;

                    var date = reader.ReadAsDateTime();

                    if (date.HasValue)
                    {
                        return new AbsoluteDateData(date.Value);
                    }
                }
            }

            // Reached when an absolute value gives no date; the null is passed on unchanged to the
            // rule constructor.
            Debug.LogWarning("Failed to read date data for filter rule");
            return null;
        }
    }
}
