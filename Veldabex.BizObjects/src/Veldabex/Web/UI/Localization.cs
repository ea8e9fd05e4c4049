/*
 * Builds date range format options for one language by calling the supplied delegate with a
 * resource key and the language id. Both public properties share the same short date format; only
 * the date-time variant adds a time format.
 */
using System;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.Web.UI
{
    /// <summary>
    /// The date formats of a language, from the resources "ShortDateFormatString" and
    /// "TimeOnlyString".
    /// </summary>
    public class Localization
    {
        private readonly int _languageId;
        private readonly Func<string, int, string> _resourceString;

        public Localization(int languageId, Func<string, int, string> resourceString)
        {
            _languageId = languageId;
            _resourceString = resourceString;
        }

        /// <summary>Dates without time.</summary>
        public DateRangeFormatOptions ShortDateOnlyFormat => Format(null);

        /// <summary>Dates with time.</summary>
        public DateRangeFormatOptions ShortDateTimeFormat => Format(_resourceString("TimeOnlyString", _languageId));

        /// <summary>
        /// Each call looks the resources up anew and returns a new options object; a null
        /// timeFormat leaves the time part unset.
        /// </summary>
        private DateRangeFormatOptions Format(string timeFormat)
        {
            return new DateRangeFormatOptions
            {
                DateFormat = _resourceString("ShortDateFormatString", _languageId),
                TimeFormat = timeFormat
            };
        }
    }
}
