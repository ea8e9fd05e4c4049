using System;

namespace WELRODOR.Utils
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The last second of the value's day (23:59:59), so a deadline on that day covers the whole
        /// day.
        /// </summary>
        public static DateTime GetDateTimeBeforeNextDayMidnight(this DateTime value)
        {
            return value.Date.AddDays(1).AddSeconds(-1);
        }
    }
}
