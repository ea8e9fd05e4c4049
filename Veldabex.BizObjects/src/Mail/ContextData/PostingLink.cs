namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// The data exchange posting named in a mail.
    /// </summary>
    public class PostingLink : MailObjectLink
    {
        public PostingLink(string title, string link, string externalLink) : base(title, link, externalLink)
        {
        }
    }
}
