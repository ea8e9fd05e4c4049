/*
 * Carries the data for one data exchange notification: the area, the posting, the subscriber it
 * goes to, the author and the posting's stamp, all fixed at construction. Only the affected user
 * details and the notification user list can change later, as BaseMail fills them while sending.
 */
using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// A notification about a new or changed posting in a data exchange area, to one subscriber.
    /// </summary>
    public class DataExchangeContext : ICoordinatedMailContext
    {
        public DataExchangeContext(AreaLink area, PostingLink posting, AffectedUser recipient, ExecutingUser author, EntryStamp stamp, Guid mandatorId)
        {
            Area = area;
            Posting = posting;
            Recipient = recipient;
            Author = author;
            Stamp = stamp;
            MandatorId = mandatorId;
            // A null recipient leaves AffectedUserDetails null, which lets BaseMail fill it from
            // the mail recipient.
            AffectedUserDetails = recipient?.ToUserBasicDetails();
        }

        public AreaLink Area { get; }
        public PostingLink Posting { get; }
        public AffectedUser Recipient { get; }
        public ExecutingUser Author { get; }
        public EntryStamp Stamp { get; }
        public Guid MandatorId { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
