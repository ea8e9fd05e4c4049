using System;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// A template mail whose placeholders a placeholder combiner fills from its context.
    /// trainingID is the item whose recipient sources (trainers, venue ...) apply; contextId is
    /// handed to the recipient sources that take one.
    /// </summary>
    public class CoordinatedMailSender : BaseMail
    {
        private readonly IMessagePlaceholderCombiner _combiner;

        public CoordinatedMailSender(string codeKey, ICoordinatedMailContext context, IMessagePlaceholderCombiner combiner, Guid? contextId = null, Guid? trainingID = null)
            : base(codeKey, context, trainingID, contextId)
        {
            _combiner = combiner;
        }

        /// <summary>
        /// Sends the mail with an alternate view of its body (a calendar item).
        /// </summary>
        public Result<bool> SendEmail(MailRecipient recipient, string alternateViewMIME, string alternateViewContents, int? userId = null)
        {
            return SendEmail(recipient, null, userId, alternateViewMIME, alternateViewContents);
        }

        /// <summary>
        /// Sends the mail with an alternate text of its body (a calendar item).
        /// </summary>
        public Result<bool> SendEmail(MailRecipient recipient, string alternativeTextContentType, string alternateTextContent)
        {
            return SendEmail(recipient, null, null, alternativeTextContentType, alternateTextContent);
        }

        /// <summary>
        /// SendEmail as the training actions name its arguments: the affected user, the attachments
        /// and an alternate view of the body (a calendar item).
        /// </summary>
        public Result<bool> SendEmail(MailRecipient recipient, int? sentByID = null, IAttachmentGenerator emailAttachmentGenerator = null,
            string emailAlternateViewContentType = null, string emailAlternateViewContent = null)
        {
            return SendEmail(recipient, null, sentByID, emailAlternateViewContentType, emailAlternateViewContent, emailAttachmentGenerator);
        }

        protected override string ReplacePlaceholders(string text, int languageId)
        {
            return _combiner.Combine(text, languageId);
        }
    }
}
