/*
 * Carries the data for one forum alert or report mail: recipient, author, forum, entry, database
 * time, mandator and optional report entries, all fixed at construction. The affected user details
 * and the notification user list stay settable so that BaseMail can fill them while sending.
 */
using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// A forum alert or report mail to one subscriber; SubReports holds the report's entries.
    /// </summary>
    public class ForumContext : ICoordinatedMailContext
    {
        public ForumContext(AffectedUser recipient, ExecutingUser author, ForumData forum, EntryData entry, DateTime databaseTime, Guid mandatorId, string subReports = null)
        {
            Recipient = recipient;
            Author = author;
            Forum = forum;
            Entry = entry;
            DatabaseTime = databaseTime;
            MandatorId = mandatorId;
            SubReports = subReports;
            // These details are derived from the recipient up front; with a null recipient they
            // stay null until BaseMail builds them from a mail recipient that has an e-mail
            // address.
            AffectedUserDetails = recipient?.ToUserBasicDetails();
        }

        public AffectedUser Recipient { get; }
        public ExecutingUser Author { get; }
        public ForumData Forum { get; }
        public EntryData Entry { get; }
        public DateTime DatabaseTime { get; }
        public Guid MandatorId { get; }
        public string SubReports { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
