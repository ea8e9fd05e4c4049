using System;
using Veldabex.BizObjects.Mail.ContextData;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// What the mails of a training action are filled from: the training event, its data and the
    /// reason and expectations given with the action.
    /// </summary>
    public interface ITrainingActionContext : ICoordinatedMailContext
    {
        Guid ItemId { get; }

        string Reason { get; }

        string Expectations { get; }

        TrainingActionContextData TrainingData { get; }
    }
}
