/*
 * Converts relative dates between DerivativeDateData and two serialized offset structs,
 * SDateOffset and vim.SDateOffset, and builds a user-facing caption for a relative date. The unit
 * mappings are one to one for days, weeks and months. An unmatched unit falls back to days in both
 * directions, so a round trip keeps the offset number but can lose an unknown unit.
 */
using Date.Filter.Serialization;
using Evvirel.Clashes;
using aux;

namespace Date
{
    public static class DateDataHelper
    {
        /// <summary>
        /// The value is cast to int before the range check, so the value that is logged and kept is
        /// the already-cast one, not the original.
        /// </summary>
        public static DerivativeDateData GetDateData(this SDateOffset dateOffset)
        {
            var days = (int)dateOffset.value;
            if (dateOffset.value > int.MaxValue || dateOffset.value < int.MinValue)
            {
                UnityEngine.Debug.LogErrorFormat($"Date Offset {dateOffset.value} too large, will be truncated to {days}");
            }


            // Days is passed as the fallback unit. The default branch below also maps any enum
            // value not listed to Days.
            var unit = EnumUtil.FromInt(dateOffset.units, SDateOffset.Units.Days);
            DateDataUnits dateUnits;
            switch (unit)
            {
                case SDateOffset.Units.Days: dateUnits = DateDataUnits.Days; break;
                case SDateOffset.Units.Weeks: dateUnits = DateDataUnits.Weeks; break;
                case SDateOffset.Units.Months: dateUnits = DateDataUnits.Months; break;
                default: dateUnits = DateDataUnits.Days; break;
            }

            return new DerivativeDateData(days, dateUnits);
        }

        /// <summary>
        /// Same conversion as the SDateOffset overload, for the vim struct. The two switches must
        /// stay in step when a unit is added.
        /// </summary>
        public static DerivativeDateData GetDateData(this vim.SDateOffset dateOffset)
        {
            var days = (int)dateOffset.value;
            if (dateOffset.value > int.MaxValue || dateOffset.value < int.MinValue)
            {
                UnityEngine.Debug.LogErrorFormat($"Date Offset {dateOffset.value} too large, will be truncated to {days}");
            }


            var unit = EnumUtil.FromInt(dateOffset.units, vim.SDateOffset.Units.Days);
            DateDataUnits dateUnits;
            switch (unit)
            {
                case vim.SDateOffset.Units.Days: dateUnits = DateDataUnits.Days; break;
                case vim.SDateOffset.Units.Weeks: dateUnits = DateDataUnits.Weeks; break;
                case vim.SDateOffset.Units.Months: dateUnits = DateDataUnits.Months; break;
                default: dateUnits = DateDataUnits.Days; break;
            }

            return new DerivativeDateData(days, dateUnits);
        }

        /// <summary>
        /// Reverse of GetDateData. The int TimeOffset is written to value unchanged, so an offset
        /// that came in within int range survives a round trip.
        /// </summary>
        public static SDateOffset GetCDDateOffset(this DerivativeDateData dateData)
        {
            SDateOffset.Units units;
            switch(dateData.TimeOffsetUnits)
            {
                case DateDataUnits.Days: units = SDateOffset.Units.Days; break;
                case DateDataUnits.Weeks: units = SDateOffset.Units.Weeks; break;
                case DateDataUnits.Months: units = SDateOffset.Units.Months; break;
                default: units = SDateOffset.Units.Days; break;
            }

            return new SDateOffset() { units = (int)units, value = dateData.TimeOffset };
        }

        /// <summary>
        /// Same mapping as GetCDDateOffset, producing the vim struct instead.
        /// </summary>
        public static vim.SDateOffset GetVimDateOffset(this DerivativeDateData dateData)
        {
            vim.SDateOffset.Units units;
            switch (dateData.TimeOffsetUnits)
            {
                case DateDataUnits.Days: units = vim.SDateOffset.Units.Days; break;
                case DateDataUnits.Weeks: units = vim.SDateOffset.Units.Weeks; break;
                case DateDataUnits.Months: units = vim.SDateOffset.Units.Months; break;
                default: units = vim.SDateOffset.Units.Days; break;
            }

            return new vim.SDateOffset() { units = (int)units, value = dateData.TimeOffset };
        }

        /// <summary>
        /// Picks a format by unit and by sign, then inserts the magnitude. For example, -3 Weeks
        /// uses XWeeksBeforeFormat with 3, and 2 Days uses XDaysFormat with 2.
        /// </summary>
        public static string GetCaption(this DerivativeDateData dateData)
        {
            string result;
            var value = dateData.TimeOffset;
            // Zero is checked before the unit, so 0 Months or 0 Weeks also reads as Today.
            if (value == 0)
            {
                result = UserText.Today;
            }
            else
            {
                // Zero has already returned, so the future branch here is taken only for positive
                // offsets.
                var future = value >= 0;
                var actualValue = future ? value : -value;
                var unit = dateData.TimeOffsetUnits;
                string postfixFormat;
                switch (unit)
                {
                    case DateDataUnits.Days:
                        postfixFormat = future ? UserText.XDaysFormat : UserText.XDaysBeforeFormat;
                        break;

                    case DateDataUnits.Weeks:
                        postfixFormat = future ? UserText.XWeeksFormat : UserText.XWeeksBeforeFormat;
                        break;

                    case DateDataUnits.Months:
                        postfixFormat = future ? UserText.XMonthsFormat : UserText.XMonthsBeforeFormat;
                        break;

                    default:
                        postfixFormat = null;
                        break;
                }

                // An unit outside the switch leaves postfixFormat null and yields an empty caption
                // rather than a format call.
                result = string.IsNullOrEmpty(postfixFormat) ? string.Empty : string.Format(postfixFormat, actualValue);
            }

            return result;
        }
    }
}
