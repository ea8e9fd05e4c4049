namespace Veldabex.Core.DTO.TasPlayer
{
    /// <summary>
    /// A topic's row of the points result: its title and its points.
    /// </summary>
    public class TopicResultContext
    {
        public string title;
        public string points;
    }
}
