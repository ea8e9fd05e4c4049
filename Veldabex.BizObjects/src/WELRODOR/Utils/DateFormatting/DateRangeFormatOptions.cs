namespace WELRODOR.Utils.DateFormatting
{
    /// <summary>
    /// How a date range is written by <see cref="DateRangeFormatter"/>.
    /// </summary>
    public class DateRangeFormatOptions : SingleDateFormatOptions
    {
        /// <summary>Put between the start and the end.</summary>
        public string ToDateSeparator { get; set; } = " - ";

        /// <summary>Appended after the last time of a range, e.g. " Uhr".</summary>
        public string RangeOClockSuffix { get; set; } = string.Empty;

        /// <summary>When start and end fall on different days, only the dates are written.</summary>
        public bool ExcludeTimeForSeparateDays { get; set; }

        /// <summary>Put before the start when there is no end ("from 01.02.2024").</summary>
        public string ShortRangeFormatFromLabel { get; set; }

        /// <summary>Put before the end when there is no start ("till 01.02.2024").</summary>
        public string ShortRangeFormatToLabel { get; set; }
    }
}
