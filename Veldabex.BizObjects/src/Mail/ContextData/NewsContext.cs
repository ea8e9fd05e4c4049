/*
 * Carries a news message into its notification mails: headline, title, text, author and a
 * preformatted date, the validity start, the message, user and mandator ids, the URL root for
 * links, and the affected user.
 */
using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    public class NewsContext : INewsContext
    {
        public NewsContext(string headline, string title, string text, string author, string formattedDate, DateTime validFrom, Guid messageId, AffectedUser affectedUser, int userId, Guid mandatorId, string urlRoot)
        {
            Headline = headline;
            Title = title;
            Text = text;
            Author = author;
            FormattedDate = formattedDate;
            ValidFrom = validFrom;
            MessageId = messageId;
            AffectedUser = affectedUser;
            UserId = userId;
            MandatorId = mandatorId;
            UrlRoot = urlRoot;
            // Derived once here and null when affectedUser is null; it and NotificationUserList
            // are the only settable members, so code holding the context can change them after
            // construction.
            AffectedUserDetails = affectedUser?.ToUserBasicDetails();
        }

        public string Headline { get; }
        public string Title { get; }
        public string Text { get; }
        public string Author { get; }
        public string FormattedDate { get; }
        /// <summary>
        /// Kept as a DateTime beside the already formatted FormattedDate; nothing here ties the two
        /// together.
        /// </summary>
        public DateTime ValidFrom { get; }
        public Guid MessageId { get; }
        public AffectedUser AffectedUser { get; }
        public int UserId { get; }
        public Guid MandatorId { get; }
        public string UrlRoot { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
