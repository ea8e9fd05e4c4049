namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The kinds of objects that deep links point to.
    /// </summary>
    public enum LinkedObjectType
    {
        Information,
        News,
        Announcement,
        Appointment,
        Library,
        DataExchangeArea,
        Document,
        EduOffer,
        Forum,
        Link,
        Module,
        Test,
        Poll,
        LearningProgram,
        TopicArea,
        Training,
        TrainingTitle,
        Video
    }
}
