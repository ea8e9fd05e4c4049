using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// A learning target: its weighting and the learning content recommended to a learner who
    /// misses it.
    /// </summary>
    [Serializable]
    public class QuestionCategoryLearningTarget : QuestionCategory
    {
        public int? Weighting;
        public List<LearningRecommendation> LearningRecommendations = new List<LearningRecommendation>();

        private QuestionCategoryLearningTarget()
        {
        }

        public static new QuestionCategoryLearningTarget New(Guid creationId)
        {
            return new QuestionCategoryLearningTarget() { CreationId = creationId };
        }

        public override QuestionCategoryTypes CategoryType
        {
            get { return QuestionCategoryTypes.LearningTarget; }
        }
    }
}
