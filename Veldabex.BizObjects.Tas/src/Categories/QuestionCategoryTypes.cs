namespace Veldabex.BizObjects.Tas.Categories
{
    /// <summary>
    /// The kind of a question category; stored as an int.
    /// </summary>
    public enum QuestionCategoryTypes
    {
        Basic = 0,
        Seminar = 1,
        Topic = 2,
        LearningTarget = 3
    }
}
