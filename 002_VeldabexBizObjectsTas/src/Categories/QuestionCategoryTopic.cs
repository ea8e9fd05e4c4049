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

        public override QuestionCategoryTypes CategoryType
        {
            get { return QuestionCategoryTypes.Topic; }
        }
    }
}
