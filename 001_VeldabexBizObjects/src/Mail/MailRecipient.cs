namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// A user a mail is sent to.
    /// </summary>
    public class MailRecipient
    {
        public int UserId { get; set; }
    }
}
