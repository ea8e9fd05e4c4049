using System;
using System.Collections.Generic;
using System.Net.Mail;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// The sender and recipients of one mail to send, with the details of its To recipients by address.
    /// </summary>
    public class AddressedMail
    {
        public MailAddress From { get; set; }
        public List<MailAddress> To { get; } = new List<MailAddress>();
        public List<MailAddress> CC { get; } = new List<MailAddress>();
        public List<MailAddress> Bcc { get; } = new List<MailAddress>();
        public Dictionary<string, MailRecipient> RecipientDetails { get; } = new Dictionary<string, MailRecipient>(StringComparer.InvariantCultureIgnoreCase);
    }
}
