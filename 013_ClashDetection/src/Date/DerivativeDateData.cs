/*
 * Describes a date as an offset from now in days, weeks or months, or as a day offset chained onto
 * another DerivativeDateData. Value is recomputed on every read, so the same instance follows the
 * clock. The result is always noon local time on the anchored calendar day, returned as UTC.
 * IsSame compares the offset, the unit and the whole base chain, not the current Value.
 */
using Date.Filter.Serialization;
using System;

namespace Date
{
    public class DerivativeDateData : IDateData
    {
        /// <summary>
        /// Null means the offset counts from DateTime.Now. Only the private constructor sets it,
        /// and that path always uses Days.
        /// </summary>
        private DerivativeDateData baseDateData;

        public DateTime Value
        {
            get
            {
                // A base Value comes back as UTC, so it is converted to local before its year,
                // month and day are read.
                var baseTime = baseDateData == null ? DateTime.Now : baseDateData.Value.ToLocalTime();
                var hour = 12;
                var minute = 0;
                var second = 0;
                switch (TimeOffsetUnits)
                {
                    case DateDataUnits.Days:
                        {
                            baseTime = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day, hour, minute, second, DateTimeKind.Local);
                            return baseTime.AddDays(TimeOffset).ToUniversalTime();
                        }

                    case DateDataUnits.Weeks:
                        {
                            // DayOfWeek is 0 for Sunday, so this step maps Sunday forward one day.
                            // For example, a Wednesday (3) moves back 2 days to the Monday before
                            // it. The week offset is then applied as multiples of 7 days from that
                            // Monday.
                            var baseMondayDay = baseTime.AddDays(-(int)(baseTime.DayOfWeek) + 1);
                            baseMondayDay = new DateTime(baseMondayDay.Year, baseMondayDay.Month, baseMondayDay.Day, hour, minute, second, DateTimeKind.Local);
                            return baseMondayDay.AddDays(TimeOffset * 7).ToUniversalTime();
                        }

                    case DateDataUnits.Months:
                        {
                            // Anchors to the first of the base month before adding months. For
                            // example, offset -1 from the 15th of March gives noon on the 1st of
                            // February.
                            var baseFirstDay = new DateTime(baseTime.Year, baseTime.Month, 1, hour, minute, second, DateTimeKind.Local);
                            return baseFirstDay.AddMonths(TimeOffset).ToUniversalTime();
                        }
                }

                // Units outside the switch are treated as days.
                baseTime = new DateTime(baseTime.Year, baseTime.Month, baseTime.Day, hour, minute, second, DateTimeKind.Local);
                return baseTime.AddDays(TimeOffset).ToUniversalTime();
            }
        }

        public bool IsRelative => true;

        public DateDataUnits TimeOffsetUnits { get; }
        public int TimeOffset { get; }

        public DerivativeDateData(int timeOffset, DateDataUnits timeOffsetUnits)
        {
            TimeOffset = timeOffset;
            TimeOffsetUnits = timeOffsetUnits;
            baseDateData = null;
        }

        /// <summary>
        /// Builds a day offset relative to another instance. It is reachable only through
        /// GetOneDayAfter.
        /// </summary>
        private DerivativeDateData(int daysOffset, DerivativeDateData baseDateData)
        {
            TimeOffset = daysOffset;
            TimeOffsetUnits = DateDataUnits.Days;
            this.baseDateData = baseDateData;
        }

        public bool IsSame(IDateData other)
        {
            var derivativeDate = other as DerivativeDateData;
            if (derivativeDate == null)
                return false;

            // The bases match when both are null or when both are set and equal by a recursive
            // IsSame.
            return TimeOffsetUnits == derivativeDate.TimeOffsetUnits && TimeOffset == derivativeDate.TimeOffset 
                && ((baseDateData == null && derivativeDate.baseDateData == null)
                    || (baseDateData != null && derivativeDate.baseDateData != null && baseDateData.IsSame(derivativeDate.baseDateData)));
        }


        public void Write(IDateDataWriter writer)
        {
            writer.Write(this);
        }

        public void ShowIn(IDateDataView picker)
        {
            picker.Refresh(this);
        }

        public IDateData GetOneDayAfter()
        {
            // Chains a one-day offset onto this instance rather than onto now. For example, 2
            // Weeks yields the Monday two weeks ahead plus one day, at noon.
            return new DerivativeDateData(1, this);
        }

        public static DerivativeDateData OneDayFromNow()
        {
            return new DerivativeDateData(1, DateDataUnits.Days);
        }

        public static DerivativeDateData DaysFromNow(int days)
        {
            return new DerivativeDateData(days, DateDataUnits.Days);
        }
    }
}
