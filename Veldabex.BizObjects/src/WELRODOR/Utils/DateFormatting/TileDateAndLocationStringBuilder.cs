using System;
using System.Collections.Generic;
using System.Linq;

namespace WELRODOR.Utils.DateFormatting
{
    /// <summary>
    /// The date and place line of a desktop tile: "12.05.2026 - 14.05.2026, Room 1, Munich".
    /// </summary>
    public static class TileDateAndLocationStringBuilder
    {
        /// <summary>
        /// The range from fromDate to date (only a date: "until" it), then the location (the
        /// online label for online trainings), its town and room, each where given, joined by the
        /// separator (", " by default).
        /// </summary>
        public static string BuildTrainingDateString(DateTime? date, DateTime? fromDate, string location, string town, string room, string onlineLabel, bool isOnline, string separator, DateRangeFormatOptions options)
        {
            var parts = new List<string> { DateRangeFormatter.FormatDateRange(fromDate, date, options), isOnline ? onlineLabel : location, room, town };
            return string.Join(separator ?? ", ", parts.Where(part => !string.IsNullOrEmpty(part)));
        }
    }
}
