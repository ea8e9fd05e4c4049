/*
 * Fills the placeholders of forum alerts and reports from a ForumContext: the recipient's names,
 * the forum and entry links, the entry's text and date, the author's name, phone and mail, and the
 * sub-reports.
 */
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Forum alerts and reports: {firstname}, {lastname}, {forumlink}, {forumlinkexternal},
    /// {entrylink}, {entrylinkexternal}, {entrytext}, {entrydate}, {author}, {authorphone},
    /// {authormail}, {subreports}.
    /// </summary>
    public class ForumMailFactory : CoordinatedMailFactory<ForumContext>
    {
        public override void AddPlaceholders(ForumContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            // Every key is written on each call, null where the part of the context it comes from
            // is missing, so an absent recipient, forum, entry or author empties its placeholders
            // rather than throwing.
            placeholders["firstname"] = context.Recipient?.Firstname;
            placeholders["lastname"] = context.Recipient?.Lastname;
            placeholders["forumlink"] = context.Forum?.Link;
            placeholders["forumlinkexternal"] = context.Forum?.ExternalLink;
            placeholders["entrylink"] = context.Entry?.Link;
            placeholders["entrylinkexternal"] = context.Entry?.ExternalLink;
            placeholders["entrytext"] = context.Entry?.Text;
            placeholders["entrydate"] = context.Entry?.Date;
            placeholders["author"] = context.Author?.Name;
            placeholders["authorphone"] = context.Author?.Phone;
            placeholders["authormail"] = context.Author?.Email;
            placeholders["subreports"] = context.SubReports;
        }
    }
}
