/*
 * Fills the news mail placeholders from an INewsContext and gives the base CoordinatedMailFactory
 * the news message's id as its context id.
 */
using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// News mails: {headline}, {title}, {text}, {author}, {date}, {firstname}, {lastname}.
    /// </summary>
    public class NewsMailFactory : CoordinatedMailFactory<INewsContext>
    {
        /// <summary>
        /// Each name is set through the indexer, so a value already in the dictionary under that
        /// name is overwritten rather than raising a duplicate-key error.
        /// </summary>
        public override void AddPlaceholders(INewsContext context, Mandator mandator, int languageId, IDictionary<string, string> placeholders)
        {
            placeholders["headline"] = context.Headline;
            placeholders["title"] = context.Title;
            placeholders["text"] = context.Text;
            placeholders["author"] = context.Author;
            placeholders["date"] = context.FormattedDate;
            // With no affected user both names become null; MessagePlaceholderCombiner.Combine
            // then puts an empty string in their place.
            placeholders["firstname"] = context.AffectedUser?.Firstname;
            placeholders["lastname"] = context.AffectedUser?.Lastname;
        }

        protected override Guid? ContextIdOf(INewsContext context) => context.MessageId;
    }
}
