using System.Collections.Generic;
using System.Net.Mail;

namespace Veldabex.BizObjects.Mail.AttachmentGenerators
{
    /// <summary>
    /// Makes the attachments of a mail when it is sent.
    /// </summary>
    public interface IAttachmentGenerator
    {
        IEnumerable<Attachment> GetAttachments();
    }
}
