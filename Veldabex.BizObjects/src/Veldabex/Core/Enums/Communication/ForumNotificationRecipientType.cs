namespace Veldabex.Core.Enums.Communication
{
    /// <summary>
    /// Who of a forum hears of new entries besides its subscribers and tutors; stored as
    /// tblForums.recipientsNotifications.
    /// </summary>
    public enum ForumNotificationRecipientType
    {
        TargetGroupManagers = 0,
        RecipientList = 1,
        TargetGroupManagersAndRecipientList = 2
    }
}
