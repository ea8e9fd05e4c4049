using System;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// What the mails of a training action are filled from: the training event, its data and the
    /// reason and expectations given with the action.
    /// </summary>
    public interface ITrainingActionContext
    {
        Guid ItemId { get; }

        Guid MandatorId { get; }

        string Reason { get; }

        string Expectations { get; }

        TrainingActionContextData TrainingData { get; }
    }
}
