/*
 * Passes a training action to BOTrainingAction.RegisterTrainingAction and returns its id,
 * Guid.Empty when nothing was recorded.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// Records training actions in the database (BOTrainingAction.RegisterTrainingAction).
    /// </summary>
    [Serializable]
    public class TrainingActionRegistrar : ITrainingActionRegistrar
    {
        public Guid RegisterAction(int userId, int executingUserId, BOTrainingAction.ActionType actionType, Guid itemId, bool noCreditpoints,
            string reason, string expectations, Dictionary<int, string> virtualClassroomSessionCodes = null, Guid? organisationUnitId = null,
            BOTraining.HybridParticipation? hybridParticipation = null, int? educationTime = null)
        {
            // The order differs from the interface: noCreditpoints moves after reason and
            // expectations, and the other arguments pass through unchanged.
            return BOTrainingAction.RegisterTrainingAction(userId, executingUserId, actionType, itemId, reason, expectations, noCreditpoints,
                virtualClassroomSessionCodes, organisationUnitId, hybridParticipation, educationTime);
        }
    }
}
