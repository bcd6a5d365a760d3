using System.Collections.Generic;

namespace Veldabex.Core.DTO.TasPlayer
{
    /// <summary>
    /// A link the TAS player shows (e.g. to a wrongly answered question).
    /// </summary>
    public class LinkContext
    {
        public string title { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// The points of a group of a test result (the test or a subject group) and of its topics.
    /// </summary>
    public class GroupResultContext
    {
        public string title { get; set; }
        public string points { get; set; }
        public List<TopicResultContext> topicresults { get; set; }
    }

    public class TopicResultContext
    {
        public string title { get; set; }
        public string points { get; set; }
    }
}
