using System;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// What the mails about a user's booking on a module (curriculum) are filled from.
    /// </summary>
    public interface IModuleNotificationContext : ICoordinatedMailContext
    {
        string TitleForLearners { get; }
        string StartDate { get; }
        string EndDate { get; }
        Guid ItemId { get; }
        AffectedUser AffectedUser { get; }
    }
}
