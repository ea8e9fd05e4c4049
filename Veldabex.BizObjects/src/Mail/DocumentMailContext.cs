/*
 * Carries a document's title and id together with the user who caused the mail, taking the
 * mandator from that user.
 */
using System;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// A notification about a document (its read confirmation) caused by a user.
    /// </summary>
    public class DocumentMailContext : ICoordinatedMailContext
    {
        public DocumentMailContext(string documentTitle, Guid documentId, ExecutingUser executingUser)
        {
            DocumentTitle = documentTitle;
            DocumentId = documentId;
            ExecutingUser = executingUser;
            // executingUser must not be null: its MandatorId is read here, so a null user throws a
            // NullReferenceException during construction.
            MandatorId = executingUser.MandatorId;
        }

        public string DocumentTitle { get; }
        public Guid DocumentId { get; }
        public ExecutingUser ExecutingUser { get; }
        public Guid MandatorId { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
