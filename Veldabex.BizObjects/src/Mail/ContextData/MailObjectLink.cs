namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// An object named in a mail, with its HTML links in the application and from outside.
    /// </summary>
    public abstract class MailObjectLink
    {
        protected MailObjectLink(string title, string link, string externalLink)
        {
            Title = title;
            Link = link;
            ExternalLink = externalLink;
        }

        public string Title { get; }
        public string Link { get; }
        public string ExternalLink { get; }
    }
}
