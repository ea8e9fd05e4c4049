namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// The forum of a forum mail: its link in the application and from outside.
    /// </summary>
    public class ForumData
    {
        public ForumData()
        {
        }

        public ForumData(string link, string externalLink)
        {
            Link = link;
            ExternalLink = externalLink;
        }

        public string Link { get; }
        public string ExternalLink { get; }
    }
}
