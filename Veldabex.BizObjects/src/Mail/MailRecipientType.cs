namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// How a recipient source of a mail template receives the mail; stored per source as a smallint.
    /// </summary>
    public enum MailRecipientType : short
    {
        Nothing = 0,
        To = 1,
        CC = 2,
        Bcc = 3
    }
}
