/*
 * Fills the placeholders of data exchange mails from a DataExchangeContext: the recipient's names,
 * the area's and posting's titles and links, the author's name and the creation time of the stamp.
 */
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Web.UI;
using WELRODOR.Utils.DateFormatting;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Data exchange notifications: {firstname}, {lastname}, {area}, {arealink}, {arealinkexternal},
    /// {posting}, {postinglink}, {postinglinkexternal}, {author}, {date}.
    /// </summary>
    public class DataExchangeMailFactory : CoordinatedMailFactory<DataExchangeContext>
    {
        public override void AddPlaceholders(DataExchangeContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            // Null-conditional reads: a missing recipient, area, posting or author sets its keys
            // to null instead of throwing.
            placeholders["firstname"] = context.Recipient?.Firstname;
            placeholders["lastname"] = context.Recipient?.Lastname;
            placeholders["area"] = context.Area?.Title;
            placeholders["arealink"] = context.Area?.Link;
            placeholders["arealinkexternal"] = context.Area?.ExternalLink;
            placeholders["posting"] = context.Posting?.Title;
            placeholders["postinglink"] = context.Posting?.Link;
            placeholders["postinglinkexternal"] = context.Posting?.ExternalLink;
            placeholders["author"] = context.Author?.Name;
            // Without a stamp the date key is not written at all, so whatever the dictionary
            // already holds under it stays.
            if (context.Stamp != null)
            {
                // Passes null as the end of the range and the short date-time format of a
                // Localization built from languageId and the mandator's resource string.
                placeholders["date"] = DateRangeFormatter.FormatDateRange(context.Stamp.Created, null, new Localization(languageId, mandator.ResourceString).ShortDateTimeFormat);
            }
        }
    }
}
