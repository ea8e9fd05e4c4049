namespace Veldabex.Core.Enums.Communication
{
    /// <summary>
    /// When the tutors and the fixed recipient list of a forum hear of new entries; stored as
    /// tblForums.remind_admins. The reports run hourly: Hourly reports outside 10:00 and 15:00,
    /// TwiceDaily only at 10:00 and 15:00.
    /// </summary>
    public enum ForumNotificationInterval
    {
        None = 0,
        Immediately = 1,
        Hourly = 2,
        TwiceDaily = 3
    }
}
