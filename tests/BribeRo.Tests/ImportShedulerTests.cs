using System;
using System.Collections.Generic;
using vim;
using Xunit;
using Sheduler = BribeRo.AppShareGUIMaster.ImportSheduler;

namespace BribeRo.Tests
{
    /// <summary>
    /// The night import's due time (ImportSheduler's pass and NightWindow's "next export"): the
    /// schedule as NightTab stores it, days_of_week bits Sunday 1 … Saturday 64 with 128 = active,
    /// time_of_day in ticks, excluded days as the ticks of their date.
    /// </summary>
    public class ImportShedulerTests
    {
        const int Monday = 2, Wednesday = 8, Active = 128;
        static readonly DateTime Tuesday = new DateTime(2026, 12, 8, 10, 0, 0);

        static ImportLocalLocation Schedule(int days, params DateTime[] excluded) => new ImportLocalLocation
        {
            days_of_week = days,
            time_of_day = TimeSpan.FromHours(2).Ticks,
            days_exclude = new List<long>(Array.ConvertAll(excluded, d => d.Date.Ticks)),
        };

        [Fact]
        public void TheNextTaskIsTheFirstScheduledDayAtItsTime()
        {
            var ill = Schedule(Active | Monday | Wednesday);
            Assert.Equal(new DateTime(2026, 12, 9, 2, 0, 0), Sheduler.NextImportDateTime(ill, Tuesday, false, DateTime.MinValue, false, out bool excluded));
            Assert.False(excluded);

            // the task of Wednesday ran: skipLast looks past it, to Monday
            var wednesday = new DateTime(2026, 12, 9, 2, 0, 0);
            Assert.Equal(new DateTime(2026, 12, 14, 2, 0, 0), Sheduler.NextImportDateTime(ill, wednesday, true, DateTime.MinValue, false, out excluded));

            // not before the end of the last import
            Assert.Equal(new DateTime(2026, 12, 14, 2, 0, 0), Sheduler.NextImportDateTime(ill, Tuesday, false, new DateTime(2026, 12, 9, 3, 0, 0), false, out excluded));
        }

        [Fact]
        public void AnExcludedDayIsPassedOverOrReported()
        {
            var ill = Schedule(Active | Wednesday, new DateTime(2026, 12, 9));
            Assert.Equal(new DateTime(2026, 12, 16, 2, 0, 0), Sheduler.NextImportDateTime(ill, Tuesday, false, DateTime.MinValue, false, out bool excluded));
            Assert.False(excluded);
            Assert.Equal(new DateTime(2026, 12, 9, 2, 0, 0), Sheduler.NextImportDateTime(ill, Tuesday, false, DateTime.MinValue, true, out excluded));
            Assert.True(excluded);
        }

        [Fact]
        public void AnInactiveOrEmptyScheduleHasNoNextTask()
        {
            Assert.Equal(DateTime.MinValue, Sheduler.NextImportDateTime(Schedule(Monday | Wednesday), Tuesday, false, DateTime.MinValue, false, out _));
            Assert.Equal(DateTime.MinValue, Sheduler.NextImportDateTime(Schedule(Active), Tuesday, false, DateTime.MinValue, false, out _));
        }
    }
}
