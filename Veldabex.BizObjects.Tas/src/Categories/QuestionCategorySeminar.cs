using System;

namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// The question category of a seminar; it can be locked for tests and carries the catalogue
    /// name.
    /// </summary>
    [Serializable]
    public class QuestionCategorySeminar : QuestionCategory
    {
        public bool LockedForTests;
        public string CatalogName = string.Empty;

        private QuestionCategorySeminar()
        {
        }

        public static new QuestionCategorySeminar New(Guid creationId)
        {
            return new QuestionCategorySeminar() { CreationId = creationId };
        }

        public override QuestionCategoryTypes CategoryType
        {
            get { return QuestionCategoryTypes.Seminar; }
        }
    }
}
