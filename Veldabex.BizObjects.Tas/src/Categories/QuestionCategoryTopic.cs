using System;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// A topic; its questions can be grouped into a subject group (another category).
    /// </summary>
    [Serializable]
    public class QuestionCategoryTopic : QuestionCategory
    {
        public QuestionCategory SubjectGroup;

        private QuestionCategoryTopic()
        {
        }

        public static new QuestionCategoryTopic New(Guid creationId)
        {
            return new QuestionCategoryTopic() { CreationId = creationId };
        }

        /// <summary>
        /// The topmost topic among the categories above the question: the topic it is filed under
        /// (else its parent category, a learning target) and the categories above; null where none
        /// is a topic.
        /// </summary>
        public static QuestionCategoryTopic FindByQuestion(DataLayers.DataLayer dl, Questions.Question question)
        {
            QuestionCategoryTopic topic = null;
            // DataLayerDb's one-argument form looks only for a learning target, so the topic is asked for by its type.
            DataLayers.DataLayerDb db = dl as DataLayers.DataLayerDb;
            QuestionCategory category = (db != null ? db.GetQuestionParentCategory(question.Id, QuestionCategoryTypes.Topic) : null) ?? dl.GetQuestionParentCategory(question.Id);
            while (category != null)
            {
                topic = category as QuestionCategoryTopic ?? topic;
                category = category.ParentId == Guid.Empty ? null : dl.GetSingleQuestionCategory(category.ParentId);
            }
            return topic;
        }

        public override QuestionCategoryTypes CategoryType
        {
            get { return QuestionCategoryTypes.Topic; }
        }
    }
}
