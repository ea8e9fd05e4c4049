namespace Veldabex.Core.DTO.TasPlayer
{
    /// <summary>
    /// A link the test player shows: its title and, where it opens something, its URL.
    /// </summary>
    public class LinkContext
    {
        public string title;
        public string url;
    }
}
