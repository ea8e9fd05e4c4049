using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// Records a training action of a user; the id returned links to the action (Guid.Empty: not recorded).
    /// </summary>
    public interface ITrainingActionRegistrar
    {
        Guid RegisterAction(int userId, int executingUserId, BOTrainingAction.ActionType actionType, Guid itemId, bool noCreditpoints,
            string reason, string expectations, Dictionary<int, string> virtualClassroomSessionCodes = null, Guid? organisationUnitId = null,
            BOTraining.HybridParticipation? hybridParticipation = null, int? educationTime = null);
    }
}
