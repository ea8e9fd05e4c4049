/*
 * Checks the German public-holiday calendar returned by BOHolidays.GermanPublicHolidays against
 * fixed dates. The calendar is asked by federal state for a date range, a month, a single day and
 * a yes/no answer, and Bavaria, Berlin, Hesse and Saxony give different results for the same day.
 */
using System;
using System.Linq;
using Veldabex.Application;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class HolidayTests
    {
        [Fact]
        public void HolidaysOfAYearForTwoFederalStates()
        {
            var holidays = BOHolidays.GermanPublicHolidays();
            // Both ranges span all of 2024, so a name in only one list must depend on the state
            // and not on the date window.
            var bavaria = holidays.GetHolidaysForDateRange(FederalState.Bavaria, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)).Select(h => h.Holiday).ToList();
            var berlin = holidays.GetHolidaysForDateRange(FederalState.Berlin, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31)).Select(h => h.Holiday).ToList();

            Assert.Contains("Fronleichnam", bavaria);
            Assert.DoesNotContain("Fronleichnam", berlin);
            Assert.Contains("Tag der Deutschen Einheit", bavaria);
            Assert.Contains("Tag der Deutschen Einheit", berlin);
            Assert.Equal("Fronleichnam", holidays.GetHoliday(new DateTime(2024, 5, 30), FederalState.Bavaria));
            // Berlin's October 2024 is expected to hold exactly one holiday, on the 3rd, so Single
            // would throw on any extra entry.
            Assert.Equal(new DateTime(2024, 10, 3), holidays.GetHolidaysForMonth(FederalState.Berlin, 2024, 10).Single().Date);
        }

        [Fact]
        public void HolidayDependsOnStateAndEasterOfTheYear()
        {
            var holidays = BOHolidays.GermanPublicHolidays();

            // The same calendar day is a holiday in Hesse in 2025 but not in 2024, so a movable
            // date such as one counted from Easter can be told apart from a fixed one.
            Assert.True(holidays.IsHoliday(new DateTime(2025, 6, 19), FederalState.Hesse));
            Assert.False(holidays.IsHoliday(new DateTime(2025, 6, 19), FederalState.Berlin));
            Assert.False(holidays.IsHoliday(new DateTime(2024, 6, 19), FederalState.Hesse));
            // The time of 15:00 is part of the query, so the look-up is expected to match on the
            // day alone.
            Assert.Equal("Reformationstag", holidays.GetHoliday(new DateTime(2025, 10, 31, 15, 0, 0), FederalState.Saxony));
            Assert.Equal("Fronleichnam", holidays.GetHolidaysForMonth(FederalState.Bavaria, 2026, 6).Single().Holiday);
        }
    }
}
