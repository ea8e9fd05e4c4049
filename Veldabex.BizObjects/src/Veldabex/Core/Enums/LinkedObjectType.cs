namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The kind of object a link points to. Where an object is a learning item, the number is its
    /// ItemType's (a learning program is a theme).
    /// </summary>
    public enum LinkedObjectType
    {
        Unknown = 0,
        LearningProgram = 1,
        Test = 2,
        Training = 3,
        Module = 4,
        Document = 5,
        Link = 6,
        Video = 7,
        EduOffer = 9,
        DataExchangeArea = 11,
        Library = 164,
        Poll = 170,
        TrainingTitle = 200,
        Forum = 201,
        TopicArea = 202,
        Appointment = 203,
        Announcement = 204,
        News = 205,
        Information = 206
    }
}
