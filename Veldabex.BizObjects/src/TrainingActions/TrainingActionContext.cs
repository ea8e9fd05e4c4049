/*
 * Carries a training action's inputs: the training, who executes it, and the selected users. Each
 * row of the users table becomes a MailRecipient once, in the constructor.
 * TrainingActionByActionType creates the action object for an action type, each action bound to
 * this same context. The settable properties carry the options given with an action.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.TrainingActions.Actions;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// A training action on the users selected from a training event's user list: the table of the
    /// selected users (one row a user, with user_id/UserId and statusCode, and where the list has
    /// them the user's booking unit, logon, names, mail address and language), who executes the
    /// action, and the training's data.
    /// </summary>
    [Serializable]
    public class TrainingActionContext : ITrainingActionContext
    {
        /// <summary>
        /// SelectedUsers is built here once; later changes to SelectedUsersTable do not reach it.
        /// </summary>
        public TrainingActionContext(Guid itemId, DataTable selectedUsersTable, int executingUserId, string executingUserLogon,
            Guid mandatorId, TrainingActionContextData trainingData, Guid? trainingId = null)
        {
            ItemId = itemId;
            SelectedUsersTable = selectedUsersTable;
            ExecutingUserId = executingUserId;
            ExecutingUserLogon = executingUserLogon;
            MandatorId = mandatorId;
            TrainingData = trainingData;
            TrainingId = trainingId;
            // With a null table the list is empty, so an action needing one selected user, such as
            // self booking, cannot execute.
            SelectedUsers = selectedUsersTable == null
                ? new List<MailRecipient>()
                : selectedUsersTable.AsEnumerable().Select(ToRecipient).ToList();
        }

        public Guid ItemId { get; private set; }
        public Guid? TrainingId { get; private set; }
        public Guid MandatorId { get; private set; }
        public int ExecutingUserId { get; private set; }
        public string ExecutingUserLogon { get; private set; }
        public TrainingActionContextData TrainingData { get; private set; }
        public DataTable SelectedUsersTable { get; private set; }
        public List<MailRecipient> SelectedUsers { get; private set; }

        public string Reason { get; set; }
        public string Expectations { get; set; }
        /// <summary>Set where no mails are to go out (a curriculum sends its own).</summary>
        public bool SkipNotification { get; set; }
        public bool NoCreditpoints { get; set; }
        public int? EducationTime { get; set; }
        public BOTraining.HybridParticipation? HybridParticipation { get; set; }
        /// <summary>
        /// Starts empty, so actions can add session codes without a null check.
        /// </summary>
        public Dictionary<int, string> VirtualClassroomSessionCodes { get; set; } = new Dictionary<int, string>();
        public Guid? AttachmentFileIDParticipantsList { get; set; }
        /// <summary>The date each user's status on the training was recorded (user id: date).</summary>
        public Dictionary<int, DateTime?> UsersStatusDate { get; set; } = new Dictionary<int, DateTime?>();

        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }

        /// <summary>
        /// The action of a type on this context; null for a type that no training action carries out.
        /// </summary>
        public TrainingActionBase TrainingActionByActionType(BOTrainingAction.ActionType actionType)
        {
            // Each call returns a new action object. Admin and learner variants of the same step
            // are separate types.
            switch (actionType)
            {
                case BOTrainingAction.ActionType.BOOK:
                    return new TrainingActionAdminBooking(this);
                case BOTrainingAction.ActionType.CANCEL:
                    return new TrainingActionAdminCancelBooking(this);
                case BOTrainingAction.ActionType.WAIT:
                    return new TrainingActionAdminPutUserOnWaitlist(this);
                case BOTrainingAction.ActionType.RESET:
                    return new TrainingActionAdminResetCancelStatus(this);
                case BOTrainingAction.ActionType.PARTICIPATED:
                    return new TrainingActionAdminParticipated(this);
                case BOTrainingAction.ActionType.PARTICIPATED_CANCEL:
                    return new TrainingActionCancelMicrotrainingParticipation(this);
                case BOTrainingAction.ActionType.WAS_PRESENT:
                    return new TrainingActionAdminWasPresent(this);
                case BOTrainingAction.ActionType.DELETE_FROM_WAITINGLIST:
                    return new TrainingActionAdminDeleteUserFromWaitingList(this);
                case BOTrainingAction.ActionType.USER_DELETE_SELF_FROM_WAITINGLIST:
                    return new TrainingActionUserDeleteSelfFromWaitingList(this);
                case BOTrainingAction.ActionType.USER_PUT_SELF_TO_WAITINGLIST:
                    return new TrainingActionUserPutSelfOnWaitlist(this);
                case BOTrainingAction.ActionType.USER_SELF_BOOKING:
                    // A micro training has no seats to book: its learners take part without a booking.
                    return TrainingData != null && TrainingData.IsMicroTraining ? null : new TrainingActionUserSelfBooking(this);
                case BOTrainingAction.ActionType.USER_CANCEL_SELF_BOOKING:
                    return new TrainingActionUserCancelSelfBooking(this);
                case BOTrainingAction.ActionType.USER_CONFIRM_INVITATION:
                    return new TrainingActionUserConfirmInvitation(this);
                case BOTrainingAction.ActionType.USER_RESET_CANCEL_STATUS:
                    return new TrainingActionUserResetCancelStatus(this);
                case BOTrainingAction.ActionType.USER_PARTICIPATION_TYPE_CHANGE:
                    return new TrainingActionUserParticipationTypeChange(this);
                // Any action type not listed here has no action object, and callers get null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Reads each field only when its column exists. Some fields accept two column names, so
        /// tables from different lists can both be read.
        /// </summary>
        private static MailRecipient ToRecipient(DataRow row)
        {
            // An absent column gives null, but a present column holding DBNull gives DBNull. The
            // ?? fallbacks below therefore switch names only when the first column is missing,
            // e.g. a table with only UserId yields that value.
            Func<string, object> value = column => row.Table.Columns.Contains(column) ? row[column] : null;
            // Text fields read with "as string" become null for DBNull. Numbers and ids go through
            // CommonHelper with 0 or Guid.Empty as the fallback.
            return new MailRecipient
            {
                UserId = CommonHelper.GetInt(value("user_id") ?? value("UserId"), 0),
                MandatorId = CommonHelper.GetGuid(value("mandator_id"), Guid.Empty),
                Logon = value("logon") as string,
                FirstName = value("firstname") as string,
                LastName = value("lastname") as string,
                Email = value("email") as string,
                LanguageId = CommonHelper.GetInt(value("Language_ID"), 0),
                Gender = (Gender)CommonHelper.GetInt(value("gender"), 0),
                BookingStatus = BOTraining.ParseBookingStatus(value("statusCode") as string),
                BookingOrganisationUnit_id = CommonHelper.GetGuidNullable(value("bookingOrganisationUnit_id") ?? value("BookingOrganisationUnitId"))
            };
        }
    }
}
