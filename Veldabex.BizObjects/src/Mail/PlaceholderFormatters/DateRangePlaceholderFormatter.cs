using System;
using System.Globalization;

namespace Veldabex.BizObjects.Mail.PlaceholderFormatters
{
    /// <summary>
    /// The times of a start and an end date as the resource "Mail.Placeholder.StartEndTime"
    /// writes them ({0} the start time, {1} the end time, in the language's short time format).
    /// </summary>
    public class DateRangePlaceholderFormatter : IPlaceholderFormatter
    {
        private readonly ResourceStringFormat _resourceStringFormat;

        public DateRangePlaceholderFormatter(ResourceStringFormat resourceStringFormat)
        {
            _resourceStringFormat = resourceStringFormat;
        }

        public string FormatPlaceholderValue(int languageId, params object[] values)
        {
            var culture = languageId > 0 ? CultureInfo.GetCultureInfo(languageId) : CultureInfo.InvariantCulture;
            var start = Convert.ToDateTime(values[0]);
            var end = Convert.ToDateTime(values[1]);
            return _resourceStringFormat("Mail.Placeholder.StartEndTime", start.ToString("t", culture), end.ToString("t", culture));
        }
    }
}
