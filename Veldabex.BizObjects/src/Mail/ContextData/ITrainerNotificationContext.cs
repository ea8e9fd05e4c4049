using System;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// What the mails to a trainer newly assigned to a training event are filled from; the
    /// trainer is the affected user.
    /// </summary>
    public interface ITrainerNotificationContext : ICoordinatedMailContext
    {
        BOTrainingAction.Training TrainingModel { get; }
        Guid TrainingId { get; }
        string VirtualSessionLink { get; }
        string MandStarterHome { get; }
    }
}
