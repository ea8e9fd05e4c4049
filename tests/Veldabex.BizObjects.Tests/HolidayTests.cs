using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Application;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    public class HolidayTests
    {
        private static BOHolidays Holidays()
        {
            return new BOHolidays(new List<HoliDay>
            {
                new HoliDay("Karfreitag", -2, HolidayType.EasterBased, new[] { FederalState.Bavaria, FederalState.Hesse }),
                new HoliDay("Fronleichnam", 60, HolidayType.EasterBased, new[] { FederalState.Bavaria }),
                new HoliDay("Tag der Deutschen Einheit", "3.10", HolidayType.Fixed, new[] { FederalState.Bavaria, FederalState.Berlin }),
                new HoliDay("Reformationstag", "31.10", HolidayType.Fixed, new[] { FederalState.Saxony })
            });
        }

        [Fact]
        public void HolidaysOfAYearForAFederalState()
        {
            var holidays = Holidays().GetHolidaysForDateRange(FederalState.Bavaria, new DateTime(2024, 1, 1), new DateTime(2024, 12, 31));

            Assert.Equal(new[] { "Karfreitag", "Fronleichnam", "Tag der Deutschen Einheit" }, holidays.Select(h => h.Holiday));
            Assert.Equal(new DateTime(2024, 3, 29), holidays[0].Date);
            Assert.Equal(new DateTime(2024, 5, 30), holidays[1].Date);
            Assert.Equal(new DateTime(2024, 10, 3), holidays[2].Date);
        }

        [Fact]
        public void HolidayDependsOnStateAndEasterOfTheYear()
        {
            var holidays = Holidays();

            Assert.True(holidays.IsHoliday(new DateTime(2025, 4, 18), FederalState.Hesse));
            Assert.False(holidays.IsHoliday(new DateTime(2025, 4, 18), FederalState.Berlin));
            Assert.False(holidays.IsHoliday(new DateTime(2024, 4, 18), FederalState.Hesse));
            Assert.Equal("Reformationstag", holidays.GetHoliday(new DateTime(2025, 10, 31, 15, 0, 0), FederalState.Saxony));
            Assert.Equal("Fronleichnam", holidays.GetHolidaysForMonth(FederalState.Bavaria, 2026, 6).Single().Holiday);
        }
    }
}
