namespace Veldabex.Core.Enums
{
    /// <summary>
    /// When a qualification notification is sent, as stored in its notificationType column.
    /// </summary>
    public enum QualificationNotificationPeriodType
    {
        None = 0
    }
}
