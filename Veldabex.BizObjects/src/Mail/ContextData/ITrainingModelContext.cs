using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// What the mails of an action on a training event are filled from.
    /// </summary>
    public interface ITrainingModelContext : ICoordinatedMailContext
    {
        BOTrainingAction.Training TrainingModel { get; }
        /// <summary>The object the mail is about: the training, or its location for the venue's mails.</summary>
        Guid ContextId { get; }
        Guid TrainingId { get; }
        int AuthorUserId { get; }
        BOTrainingAction.ActionType ActionType { get; }
        int? UserId { get; }
        List<int> UserIds { get; }
        string Reason { get; }
        string RoleName { get; }
        int? AffectedUserId { get; }
        string FailedPreconditions { get; }
        string ParticipantList { get; }
        string ExecutingUserName { get; }
        string VirtualSessionLink { get; }
        Guid? EventOrganizerId { get; }
    }
}
