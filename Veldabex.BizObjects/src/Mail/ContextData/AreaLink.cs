namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// The data exchange area named in a mail.
    /// </summary>
    public class AreaLink : MailObjectLink
    {
        public AreaLink(string title, string link, string externalLink) : base(title, link, externalLink)
        {
        }
    }
}
