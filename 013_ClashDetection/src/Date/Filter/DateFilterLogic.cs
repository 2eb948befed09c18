/*
 * Decides whether an optional date passes a rule's optional bounds. Both sides are reduced to
 * local calendar days and compared as a half-open interval. A null rule matches everything, and a
 * rule with no bounds matches only items that have no date.
 */
using aux;
using System;

namespace Date.Filter
{
    public class DateFilterLogic
    {
        public bool MatchFilter(DateTime? checkedDateMaybe, IDateFilterRule rule)
        {
            return rule == null || MatchFilter(checkedDateMaybe, rule.FromDate?.Value, rule.ToDate?.Value);
        }

        public bool MatchFilter(DateTime? checkedDateMaybe, DateTime? fromDateMaybe, DateTime? toDateMaybe)
        {
            var hasLowerDate = fromDateMaybe.HasValue;
            var hasUpperDate = toDateMaybe.HasValue;

            if (!hasLowerDate && !hasUpperDate)
            {
                // With neither bound set, only undated items match.
                return !checkedDateMaybe.HasValue;
            }

            if (!checkedDateMaybe.HasValue)
            {
                // Once any bound exists, undated items never match.
                return false;
            }

            var checkDate = TransformCheckedDateForComparison(checkedDateMaybe.Value);
            // A missing bound becomes MinValue or MaxValue, so a one-sided rule is still a plain
            // interval.
            var lowerDate = hasLowerDate ? TransformTargetIntervalDateForComparison(fromDateMaybe.Value) : DateTime.MinValue;
            var upperDate = hasUpperDate ? TransformTargetIntervalDateForComparison(toDateMaybe.Value) : DateTime.MaxValue;

            if (lowerDate != upperDate)
            {
                // Lower bound inclusive, upper bound exclusive. For example, bounds of day D and
                // day D+1 match only dates on D.
                return checkDate >= lowerDate && checkDate < upperDate;
            }
            else
            {
                // Equal bounds mean a single day. lowerDate is already a date, so the checked date
                // is truncated to match it.
                return checkDate.Date == lowerDate;
            }
        }

        // Sensitive logic. Two steps:
        // 1. Ensure that the unspecified DateTime is treated as UTC, the way all the metadata dates are treated
        // 2. Convert UTC to current time zone
        private DateTime TransformCheckedDateForComparison(DateTime value)
        {
            var valueUtc = TypeHelper.ConvertUnspecifiedUtc_To_Utc(value);
            return valueUtc.ToLocalTime();
        }

        /// <summary>
        /// Local values are only truncated. Other kinds are converted to local first, and
        /// ToLocalTime treats Unspecified as UTC.
        /// </summary>
        private DateTime TransformTargetIntervalDateForComparison(DateTime value)
        {
            if (value.Kind == DateTimeKind.Local)
            {
                return value.Date;
            }

            return value.ToLocalTime().Date;
        }
    }
}
