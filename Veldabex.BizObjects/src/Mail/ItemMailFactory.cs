/*
 * Sends item booking mails: GetMailSender wraps the code key and context in a private ItemMail,
 * whose SendEmail checks for an address and then hands the mandator, code key, mail language and
 * recipient to TemplateMail.Send with a callback that replaces the item's bracketed tokens.
 */
using System.Net.Mail;
using log4net;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.Mail.AttachmentGenerators;

using Veldabex.Core;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Hands out the senders of the mails about an item booking: each sends the mandator's
    /// template of a code key, in the mail language of the context, with the item's data put in.
    /// </summary>
    public class ItemMailFactory : IMailSenderFactory<IItemActionContext>
    {
        public IMailSender GetMailSender(string codeKey, IItemActionContext context)
        {
            return new ItemMail(codeKey, context);
        }

        private sealed class ItemMail : IMailSender
        {
            private static readonly ILog log = LogManager.GetLogger(typeof(ItemMail));

            private readonly string _codeKey;
            private readonly IItemActionContext _context;

            public ItemMail(string codeKey, IItemActionContext context)
            {
                _codeKey = codeKey;
                _context = context;
            }

            public Result<bool> SendEmail(MailRecipient recipient, LinkedResource logo = null, int? userId = null, string contentType = null, string attachment = null, IAttachmentGenerator attachmentGenerator = null)
            {
                // A null recipient or a blank address is not an error here: it is logged as a
                // warning and returned as Ok(false) with the reason, not thrown.
                if (recipient == null || string.IsNullOrWhiteSpace(recipient.Email))
                {
                    log.WarnFormat("Mail '{0}' for item {1} has no recipient address", _codeKey, _context.ItemId);
                    return Result.Ok(false, "no recipient address");
                }

                return TemplateMail.Send(_context.Mandator, _codeKey, _context.MailLanguageId, recipient, text => Fill(text, recipient));
            }

            /// <summary>
            /// Applied by TemplateMail.Send to the template text; the recipient's own names go in,
            /// so each recipient gets its own text.
            /// </summary>
            private string Fill(string text, MailRecipient recipient)
            {
                var item = _context.ItemData;
                // Plain case-sensitive replaces in this order; a missing item empties its tokens
                // and the learners' title falls back to the title (TitleForLearners null, Title
                // "Safety" gives "Safety"). A value holding a later token, such as a reason
                // containing "[Expectations]", is replaced again.
                return text
                    .Replace("[ItemTitle]", item?.Title ?? string.Empty)
                    .Replace("[ItemTitleForLearners]", item?.TitleForLearners ?? item?.Title ?? string.Empty)
                    .Replace("[ItemTag]", item?.Tag ?? string.Empty)
                    .Replace("[FirstName]", recipient.FirstName ?? string.Empty)
                    .Replace("[LastName]", recipient.LastName ?? string.Empty)
                    .Replace("[Reason]", _context.Reason ?? string.Empty)
                    .Replace("[Expectations]", _context.Expectations ?? string.Empty);
            }
        }
    }
}
