using System.Collections.Generic;

namespace Veldabex.Core.DTO.TasPlayer
{
    /// <summary>
    /// A group of the points result the test player shows: its title, its points and the rows of
    /// its topics.
    /// </summary>
    public class GroupResultContext
    {
        public string title;
        public string points;
        public List<TopicResultContext> topicresults;
    }
}
