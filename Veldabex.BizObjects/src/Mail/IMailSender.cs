using System.Net.Mail;
using Veldabex.Core;
using Veldabex.BizObjects.Mail.AttachmentGenerators;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Sends one template mail. userId is the affected user; contentType and attachment give an
    /// alternate view of the body (for instance a calendar item). The result says whether a mail
    /// went out, with the reason where none did.
    /// </summary>
    public interface IMailSender
    {
        Result<bool> SendEmail(MailRecipient recipient, LinkedResource logo = null, int? userId = null, string contentType = null, string attachment = null, IAttachmentGenerator attachmentGenerator = null);
    }
}
