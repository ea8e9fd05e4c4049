using System;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// What the mails about a training title are filled from.
    /// </summary>
    public interface ITrainingTitleContext : ICoordinatedMailContext
    {
        Guid TrainingTitleId { get; }
        string Title { get; }
        string CreatorLogon { get; }
        int CreatorUserId { get; }
    }
}
