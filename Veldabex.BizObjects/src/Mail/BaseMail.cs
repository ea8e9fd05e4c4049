/*
 * Sends a template-based mail for a mandator. SendEmail picks the template (the user's OU variant
 * when a user id is given, else the mandator's), stops if it is inactive, derives the addressed
 * mails through StandardRecipientGenerator, then renders subject and body once and hands each mail
 * to Mailer. Template text comes from the stored contents for the language, with the mandator's
 * resource strings as fallback, and the subclass fills the placeholders. The shared context is
 * written to: it may receive the affected user details, and it receives the notification user list
 * before any text is rendered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using log4net;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// A mail made from a mail template of the context's mandator: the template's recipient sources
    /// choose the recipients (StandardRecipientGenerator), its subject and body are the stored
    /// contents of the recipient's language, else the resources "{codekey}.Subject" and
    /// "{codekey}.Body", with the placeholders filled by the subclass; Mailer delivers it.
    /// </summary>
    public abstract class BaseMail : IMailSender, IMailContentReader
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BaseMail));
        private Mandator _mandator;

        protected BaseMail(string codeKey, ICoordinatedMailContext context, Guid? itemId = null, Guid? contextId = null)
        {
            CodeKey = codeKey;
            Context = context;
            ItemId = itemId;
            ContextId = contextId;
        }

        public string CodeKey { get; }
        public ICoordinatedMailContext Context { get; }
        /// <summary>The item (training, document ...) whose recipient sources apply.</summary>
        public Guid? ItemId { get; }
        public Guid? ContextId { get; }

        /// <summary>
        /// The mandator is loaded on first use and cached for the life of this mail object.
        /// </summary>
        protected Mandator Mandator => _mandator ?? (_mandator = BOMandator.GetMandator(Context.MandatorId));

        /// <summary>
        /// Fills the placeholders of a template text for the language of the mail.
        /// </summary>
        protected abstract string ReplacePlaceholders(string text, int languageId);

        public string GetMailMessageSubject(MailRecipient recipient)
        {
            return ReplacePlaceholders(GetTemplateText(CodeKey, "subject", LanguageOf(recipient)), LanguageOf(recipient));
        }

        public string GetMailMessageBody(MailRecipient recipient)
        {
            return ReplacePlaceholders(GetTemplateText(CodeKey, "body", LanguageOf(recipient)), LanguageOf(recipient));
        }

        public virtual Result<bool> SendEmail(MailRecipient recipient, LinkedResource logo = null, int? userId = null, string contentType = null, string attachment = null, IAttachmentGenerator attachmentGenerator = null)
        {
            // The OU variant is used when a user id is given and the lookup returns a template;
            // otherwise the mandator's template for CodeKey is used.
            MailTemplate template = (userId.HasValue ? BOMailTemplates.GetMailTemplateOUVariantForUser(userId.Value, CodeKey) : null)
                ?? BOMailTemplates.GetMailTemplate(Context.MandatorId, CodeKey);
            // An inactive template is not treated as an error: the result is Ok carrying false, so
            // callers can tell a skipped mail from a failed one.
            if (!template.Activated)
            {
                log.InfoFormat("Mail template {0} of mandator {1} is not active; no mail sent", template.CodeKey, Mandator.Name);
                return Result.Ok(false, "mail template not activated");
            }

            int languageId = LanguageOf(recipient);
            // Details are built from the recipient only when the context has none and the
            // recipient has an e-mail address; a user id of 0 or below becomes null.
            if (Context.AffectedUserDetails == null && !string.IsNullOrEmpty(recipient.Email))
            {
                Context.AffectedUserDetails = new UserBasicDetails
                {
                    UserId = recipient.UserId > 0 ? (int?)recipient.UserId : null,
                    Logon = recipient.Logon,
                    FirstName = recipient.FirstName,
                    LastName = recipient.LastName,
                    BusinessEmail = recipient.Email,
                    LanguageId = languageId,
                    Gender = recipient.Gender
                };
            }
            // Resource lookups made by the generator use the language resolved above, which the
            // lambda captures.
            var generator = new StandardRecipientGenerator(template, CodeKey, key => Mandator.ResourceString(key, languageId), Mandator,
                Mailer.GetSenderAddress(Mandator), userId, ItemId, Context.AffectedUserDetails, userId, ContextId);
            List<AddressedMail> mails = generator.GenerateAddressedMails();
            // This is set before subject and body are rendered, so placeholder filling can see the
            // list for this send.
            Context.NotificationUserList = generator.GetNotificationUserList();

            // The loaded template's code key takes precedence when it has one, whereas
            // GetMailMessageSubject and GetMailMessageBody always use CodeKey.
            string codeKey = template.CodeKey ?? CodeKey;
            // Subject and body are rendered once, in the language of the passed recipient, and
            // reused for every addressed mail.
            string subject = ReplacePlaceholders(GetTemplateText(codeKey, "subject", languageId), languageId);
            string body = ReplacePlaceholders(GetTemplateText(codeKey, "body", languageId), languageId);
            bool sent = false;
            foreach (var mail in mails)
            {
                var views = new List<AlternateView>();
                if (logo != null)
                {
                    var html = AlternateView.CreateAlternateViewFromString(body, null, MediaTypeNames.Text.Html);
                    html.LinkedResources.Add(logo);
                    views.Add(html);
                }
                // An extra alternate view carries the attachment text under the given content
                // type, and it is added only when both are supplied.
                if (!string.IsNullOrEmpty(contentType) && attachment != null)
                {
                    views.Add(AlternateView.CreateAlternateViewFromString(attachment, new ContentType(contentType)));
                }
                // sent ends true if any addressed mail was delivered; with no addressed mails the
                // loop never runs and the result is Ok false with "no recipients".
                sent |= Mailer.Send(Mandator, mail, subject, body, template.MessageSensitivityHeader, attachmentGenerator?.GetAttachments(), views);
            }
            return sent ? Result.Ok(true) : Result.Ok(false, "no recipients");
        }

        /// <summary>
        /// A null recipient, or one whose language id is 0 or below, gets the mandator's default
        /// language.
        /// </summary>
        private int LanguageOf(MailRecipient recipient)
        {
            return recipient != null && recipient.LanguageId > 0 ? recipient.LanguageId : Mandator.DefaultLanguageId;
        }

        private string GetTemplateText(string codeKey, string part, int languageId)
        {
            DataRow contents = BOMailTemplates.GetTemplateContents(Context.MandatorId, codeKey, languageId);
            // A missing row or a null column falls back to a resource: for code key Welcome and
            // part subject, the key is "Welcome.Subject".
            if (contents != null && !contents.IsNull(part))
            {
                return contents[part].ToString();
            }
            return Mandator.ResourceString(languageId, codeKey + (part == "subject" ? ".Subject" : ".Body"));
        }
    }
}
