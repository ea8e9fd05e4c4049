using System;
using System.Collections.Generic;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    public class TrainingModelContext : ITrainingModelContext
    {
        public TrainingModelContext(BOTrainingAction.Training training, Guid contextId, Guid mandatorId, int authorUserId,
            BOTrainingAction.ActionType actionType, int? userId, List<int> userIds, string reason, string roleName, int? affectedUserId,
            string failedPreconditions, string participantList, string executingUserName, string virtualSessionLink, Guid trainingId,
            Guid? eventOrganizerId = null)
        {
            TrainingModel = training;
            ContextId = contextId;
            MandatorId = mandatorId;
            AuthorUserId = authorUserId;
            ActionType = actionType;
            UserId = userId;
            UserIds = userIds;
            Reason = reason;
            RoleName = roleName;
            AffectedUserId = affectedUserId;
            FailedPreconditions = failedPreconditions;
            ParticipantList = participantList;
            ExecutingUserName = executingUserName;
            VirtualSessionLink = virtualSessionLink;
            TrainingId = trainingId;
            EventOrganizerId = eventOrganizerId;
        }

        public BOTrainingAction.Training TrainingModel { get; }
        public Guid ContextId { get; }
        public Guid MandatorId { get; }
        public int AuthorUserId { get; }
        public BOTrainingAction.ActionType ActionType { get; }
        public int? UserId { get; }
        public List<int> UserIds { get; }
        public string Reason { get; }
        public string RoleName { get; }
        public int? AffectedUserId { get; }
        public string FailedPreconditions { get; }
        public string ParticipantList { get; }
        public string ExecutingUserName { get; }
        public string VirtualSessionLink { get; }
        public Guid TrainingId { get; }
        public Guid? EventOrganizerId { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
