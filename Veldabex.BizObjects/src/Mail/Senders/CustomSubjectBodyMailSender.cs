/*
 * Sends a subject and body written by the caller to a fixed address with CC copies. Placeholders
 * are filled through the base CoordinatedMailSender's ReplacePlaceholders. Each recipient is
 * recorded in the mail burst once Mailer.Send reports the mail as sent. The recipient argument
 * only chooses the language; the addresses come from the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using log4net;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.Core;

namespace Veldabex.BizObjects.Mail.Senders
{
    /// <summary>
    /// A mail whose subject and body the sender writes (with the template's placeholders), to one
    /// address with copies to the notification addresses (separated by ',' or ';'), recorded in a
    /// mail burst. "{attachment}" in the body lists the names of the attached files.
    /// </summary>
    public class CustomSubjectBodyMailSender : CoordinatedMailSender
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(CustomSubjectBodyMailSender));

        private readonly string _subject;
        private readonly string _body;
        private readonly string _email;
        private readonly string _notificationMailAddresses;
        private readonly Guid _burstId;

        public CustomSubjectBodyMailSender(string codeKey, ICoordinatedMailContext context, IMessagePlaceholderCombiner combiner, string subject, string body,
            string email, string notificationMailAddresses, Guid burstID)
            : base(codeKey, context, combiner)
        {
            _subject = subject;
            _body = body;
            _email = email;
            _notificationMailAddresses = notificationMailAddresses;
            _burstId = burstID;
        }

        public override Result<bool> SendEmail(MailRecipient recipient, LinkedResource logo = null, int? userId = null, string contentType = null, string attachment = null, IAttachmentGenerator attachmentGenerator = null)
        {
            var mail = new AddressedMail();
            // A blank address is skipped, so a mail can go to the CC addresses alone.
            if (!string.IsNullOrWhiteSpace(_email))
                mail.To.Add(new MailAddress(_email));
            // "a@x; b@y," gives two CC addresses; an entry that is not a valid address makes
            // MailAddress throw.
            foreach (string address in (_notificationMailAddresses ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).Where(a => a.Length > 0))
            {
                mail.CC.Add(new MailAddress(address));
            }
            // Checked before Mailer.Send, which would also return false, so that the case is
            // logged and comes back with a reason.
            if (mail.To.Count + mail.CC.Count == 0)
            {
                log.WarnFormat("Mail '{0}' has no recipient; not sent", CodeKey);
                return Result.Ok(false, "no recipients");
            }

            // No recipient, or a recipient language of 0 or less, falls back to the mandator's
            // default language.
            int languageId = recipient != null && recipient.LanguageId > 0 ? recipient.LanguageId : Mandator.DefaultLanguageId;
            // The attachments are read once into a list, so the names in the body and the files
            // sent come from the same list.
            List<Attachment> attachments = attachmentGenerator?.GetAttachments().ToList() ?? new List<Attachment>();
            // "{attachment}" is replaced case-sensitively before the other placeholders. With
            // files "a.pdf" and "b.pdf" it becomes "<br>a.pdf<br>b.pdf"; with none it is removed.
            string body = (_body ?? string.Empty).Replace("{attachment}", attachments.Any() ? "<br>" + string.Join("<br>", attachments.Select(a => a.Name)) : string.Empty);
            var views = new List<AlternateView>();
            // An alternate view is added only when both a content type and its text are given.
            if (!string.IsNullOrEmpty(contentType) && attachment != null)
            {
                views.Add(AlternateView.CreateAlternateViewFromString(attachment, new ContentType(contentType)));
            }

            bool sent = Mailer.Send(Mandator, mail, ReplacePlaceholders(_subject, languageId), ReplacePlaceholders(body, languageId),
                MessageHeader.MessageSensitivityLevel.Normal, attachments, views);
            // Burst recipients are recorded only after a send, one entry for each To and CC
            // address.
            if (sent)
            {
                foreach (var address in mail.To.Concat(mail.CC))
                    BOMailBurst.AddMailBurstRecipient(_burstId, address.Address);
            }
            // A mail that was not sent still gives Ok, with the value false.
            return Result.Ok(sent);
        }
    }
}
