/*
 * Represents one fixed calendar day. Both constructors drop the time of day and mark the value
 * Local, so IsSame compares whole days, and GetOneDayAfter gives the next fixed day.
 */
using Date.Filter.Serialization;
using System;

namespace Date
{
    public class AbsoluteDateData : IDateData
    {
        public DateTime Value { get; }
        public bool IsRelative => false;

        /// <summary>
        /// Only dt.Date is kept, so 14:30 and 09:00 on the same day give equal Values. SpecifyKind
        /// relabels the Kind without shifting the clock value.
        /// </summary>
        public AbsoluteDateData(DateTime dt)
        {
            // Ensure Kind != Unspecified
            Value = DateTime.SpecifyKind(dt.Date, DateTimeKind.Local);
        }

        public AbsoluteDateData(int year, int month, int day)
        {
            // Ensure Kind != Unspecified
            Value = DateTime.SpecifyKind(new DateTime(year, month, day), DateTimeKind.Local);
        }

        public bool IsSame(IDateData other)
        {
            return other is AbsoluteDateData absDate && Value == absDate.Value;
        }

        public void Write(IDateDataWriter writer)
        {
            writer.Write(this);
        }

        /// <summary>
        /// Adds one day to the stored midnight. For example, the last day of a month gives the
        /// first day of the next month.
        /// </summary>
        public IDateData GetOneDayAfter()
        {
            return new AbsoluteDateData(Value.AddDays(1d));
        }

        public void ShowIn(IDateDataView picker)
        {
            picker.Refresh(this);
        }
    }
}
