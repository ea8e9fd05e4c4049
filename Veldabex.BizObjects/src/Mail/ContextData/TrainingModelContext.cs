/*
 * Holds the data of a mail about an action on a training event and implements both the
 * training-model and the trainer-notification context, so one object can feed either kind of mail.
 * The primary constructor stores each value as given; the second, for mails to a new trainer,
 * forwards part of its arguments into the first under other meanings and adds the starter-home
 * link. Only AffectedUserDetails and NotificationUserList can change after construction.
 */
using System;
using System.Collections.Generic;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// A mail about an action on a training event (a booking, a trainer's assignment ...).
    /// </summary>
    public class TrainingModelContext : ITrainingModelContext, ITrainerNotificationContext
    {
        /// <summary>
        /// Stores every argument unchanged; eventOrganizerId is optional and defaults to null, and
        /// MandStarterHome stays null with this constructor.
        /// </summary>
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

        /// <summary>
        /// The context as the training event's save names it for the mails to a new trainer: the
        /// trainer is internalTrainerID (and modelVersionNumber), the mails link mandStarterHome.
        /// </summary>
        public TrainingModelContext(BOTrainingAction.Training training, Guid trainingID, Guid mandatorId, int authorUserID,
            BOTrainingAction.ActionType configType, int? internalTrainerID, List<int> userBookingID, string formattedBookingDate, string bookingComment,
            int? modelVersionNumber, string ContactMailAddresses, string ExternalContactMailAddress, string filterValue, string selected_models,
            string state, Guid TrainingId, Guid? OrganizerId, string mandStarterHome, string virtualSessionLink)
            : this(training, trainingID, mandatorId, authorUserID, configType, internalTrainerID, userBookingID, bookingComment, state,
                  modelVersionNumber, null, null, null, virtualSessionLink, TrainingId, OrganizerId)
        {
            // Runs after the chained constructor has set the rest: there trainingID became
            // ContextId, configType ActionType, internalTrainerID UserId, userBookingID UserIds,
            // bookingComment Reason, state RoleName and modelVersionNumber AffectedUserId, while
            // FailedPreconditions, ParticipantList and ExecutingUserName are null.
            MandStarterHome = mandStarterHome;
        }

        public BOTrainingAction.Training TrainingModel { get; }
        /// <summary>
        /// Independent of TrainingId: the second constructor fills this from trainingID and
        /// TrainingId from its own TrainingId argument, so the two can differ.
        /// </summary>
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
        /// <summary>
        /// Set only by the second constructor; contexts built with the first have it null.
        /// </summary>
        public string MandStarterHome { get; }
        public Guid TrainingId { get; }
        public Guid? EventOrganizerId { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
