/*
 * Each overload turns its input into two nullable DateTimes, through CommonHelper for rows and raw
 * objects, and passes them to FormatDateRange(DateTime?, DateTime?, options). That method picks
 * one of four shapes: empty, a single labelled date, a same-day range that repeats only the end
 * time, or a range of two full dates. Format writes one date with the options' DateFormat (default
 * "d") and adds the time only when asked and a TimeFormat is set; all text uses the current
 * culture.
 */
using System;
using System.Data;
using System.Globalization;

namespace WELRODOR.Utils.DateFormatting
{
    /// <summary>
    /// Writes a date or a date range as text: "01.02.2024 09:00 - 17:00" on one day,
    /// "01.02.2024 09:00 - 03.02.2024 12:00" over several days. Times that are both midnight are
    /// left out, so date-only values read as dates.
    /// </summary>
    public static class DateRangeFormatter
    {
        public static string FormatDateRange(DateTime? start, DateTime? end)
        {
            return FormatDateRange(start, end, null);
        }

        public static string FormatDateRange(DateTime? start, DateTime? end, DateRangeFormatOptions options)
        {
            // Null options means the defaults of DateRangeFormatOptions, such as the " - "
            // separator and an empty suffix.
            options = options ?? new DateRangeFormatOptions();
            if (!start.HasValue && !end.HasValue)
            {
                return string.Empty;
            }
            // Exactly one value is set: a start gets ShortRangeFormatFromLabel and an end gets
            // ShortRangeFormatToLabel, and the time is shown unless that value is at midnight.
            if (!start.HasValue || !end.HasValue)
            {
                var date = start ?? end.Value;
                var label = start.HasValue ? options.ShortRangeFormatFromLabel : options.ShortRangeFormatToLabel;
                var text = Format(date, options, !IsMidnight(date));
                return string.IsNullOrEmpty(label) ? text : label + " " + text;
            }

            // Times are left out when there is no TimeFormat or both values are at midnight; 09:00
            // to midnight of the next day still shows times.
            var withTime = !string.IsNullOrEmpty(options.TimeFormat) && !(IsMidnight(start.Value) && IsMidnight(end.Value));
            if (start.Value.Date == end.Value.Date)
            {
                if (!withTime)
                {
                    return Format(start.Value, options, false);
                }
                // On the same day the end adds only its time, giving "01.02.2024 09:00 - 17:00".
                return Format(start.Value, options, true) + options.ToDateSeparator
                    + end.Value.ToString(options.TimeFormat, CultureInfo.CurrentCulture) + options.RangeOClockSuffix;
            }
            // Turning the times off here also drops RangeOClockSuffix, which is appended only when
            // times are written.
            if (options.ExcludeTimeForSeparateDays)
            {
                withTime = false;
            }
            return Format(start.Value, options, withTime) + options.ToDateSeparator + Format(end.Value, options, withTime)
                + (withTime ? options.RangeOClockSuffix : string.Empty);
        }

        /// <summary>
        /// Database values: DBNull or text that is no date counts as missing.
        /// </summary>
        public static string FormatDateRange(object start, object end, DateRangeFormatOptions options)
        {
            return FormatDateRange(CommonHelper.GetDate(start), CommonHelper.GetDate(end), options);
        }

        public static string FormatDateRange(DataRow row, string startColumn, string endColumn)
        {
            return FormatDateRange(row, startColumn, endColumn, null);
        }

        public static string FormatDateRange(DataRow row, string startColumn, string endColumn, DateRangeFormatOptions options)
        {
            return FormatDateRange(CommonHelper.GetDate(row, startColumn), CommonHelper.GetDate(row, endColumn), options);
        }

        /// <summary>
        /// The single date in the row's column.
        /// </summary>
        public static string FormatDateRange(DataRow row, string column)
        {
            // The end is passed as null, so the single-date branch runs; the default from label is
            // unset, so only the date is written.
            return FormatDateRange(CommonHelper.GetDate(row, column), null, null);
        }

        private static bool IsMidnight(DateTime value)
        {
            return value.TimeOfDay == TimeSpan.Zero;
        }

        /// <summary>
        /// withTime has no effect when TimeFormat is empty, so no caller can add a time without a
        /// format.
        /// </summary>
        private static string Format(DateTime value, SingleDateFormatOptions options, bool withTime)
        {
            var text = value.ToString(options.DateFormat ?? "d", CultureInfo.CurrentCulture);
            return withTime && !string.IsNullOrEmpty(options.TimeFormat)
                ? text + " " + value.ToString(options.TimeFormat, CultureInfo.CurrentCulture)
                : text;
        }
    }
}
