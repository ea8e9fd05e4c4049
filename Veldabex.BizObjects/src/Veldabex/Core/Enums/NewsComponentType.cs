namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The component of the learner desktop's side bar that news are shown in.
    /// </summary>
    public enum NewsComponentType
    {
        News = 0,
        Announcements = 1
    }
}
