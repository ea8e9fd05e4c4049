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

        /// <summary>
        /// Recommends the SCO of the WBT unless it is recommended already; true when it was added.
        /// </summary>
        public bool AddNewRecommendation(Guid wbtId, string scoId)
        {
            if (LearningRecommendations.Exists(r => r.WbtId == wbtId && r.ScoId == scoId))
            {
                return false;
            }
            LearningRecommendation recommendation = LearningRecommendation.New();
            recommendation.WbtId = wbtId;
            recommendation.ScoId = scoId;
            LearningRecommendations.Add(recommendation);
            return true;
        }

        public override QuestionCategoryTypes CategoryType
        {
            get { return QuestionCategoryTypes.LearningTarget; }
        }
    }
}
