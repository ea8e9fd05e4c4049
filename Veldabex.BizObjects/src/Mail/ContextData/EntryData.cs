namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// The forum entry of a forum mail: its links, its text and its date as written for the
    /// recipient.
    /// </summary>
    public class EntryData
    {
        public EntryData(string date)
        {
            Date = date;
        }

        public EntryData(string link, string externalLink, string text, string date) : this(date)
        {
            Link = link;
            ExternalLink = externalLink;
            Text = text;
        }

        public string Link { get; }
        public string ExternalLink { get; }
        public string Text { get; }
        public string Date { get; }
    }
}
