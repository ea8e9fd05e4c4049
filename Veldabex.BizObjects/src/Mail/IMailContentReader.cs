namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// Gives the text of a template mail for a recipient without sending it.
    /// </summary>
    public interface IMailContentReader
    {
        string GetMailMessageSubject(MailRecipient recipient);
        string GetMailMessageBody(MailRecipient recipient);
    }
}
