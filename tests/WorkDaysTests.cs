using System;
using Xunit;

namespace CyraTia.Tests
{
    public class WorkDaysTests
    {
        [Theory]
        [InlineData("2026-12-13 12:00", "2026-12-14 12:00", 0.5)]   // Sunday noon to Monday noon
        [InlineData("2026-12-11 12:00", "2026-12-13 12:00", 0.5)]   // Friday noon to Sunday noon
        [InlineData("2026-12-12 12:00", "2026-12-13 12:00", 0.0)]   // Saturday noon to Sunday noon
        [InlineData("2026-12-13 00:00", "2026-12-18 23:59", 5.0)]   // Sunday to Friday, as fillEndTime stores it
        [InlineData("2026-12-09 12:00", "2026-12-16 12:00", 5.0)]   // Wednesday to Wednesday
        [InlineData("2026-12-16 12:00", "2026-12-09 12:00", 0.0)]   // end before start
        public void CountsWorkDaysWithoutWeekends(string start, string end, double expected)
        {
            Assert.Equal(expected, Math.Round(new RalsaNex().WorkDays(DateTime.Parse(start), DateTime.Parse(end)), 1));
        }
    }
}
