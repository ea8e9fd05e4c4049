using System;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// A piece of learning content (a SCO of a WBT) recommended for a learning target.
    /// </summary>
    [Serializable]
    public class LearningRecommendation
    {
        public Guid Id = Guid.NewGuid();
        public Guid WbtId = Guid.Empty;
        public string ScoId = string.Empty;

        private LearningRecommendation()
        {
        }

        public static LearningRecommendation New()
        {
            return new LearningRecommendation();
        }
    }
}
