/*
 * Carries out actions on a training event for one user or a list of users. Each action is stored
 * through the sp_RegisterTrainingAction procedure and followed by the matching user, admin,
 * trainer and calendar (ICS) mails. A caller builds a BOTrainingAction with a Training snapshot of
 * the event row, the action type, and either a single user id or a user-to-booking-unit map. It
 * sets optional properties such as Reason, Subject and the attachment ids, then calls
 * ExecuteAction. That picks the single-user, list or send-info path and then runs the
 * training-level step for cancelled rooms and media. Static helpers read booking status and action
 * identifiers, check free seats per organisation unit, build print lists and fill parking and
 * overnight placeholders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.BizObjects.Mail.MailObjects;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Mail.AttachmentGenerators;
using Veldabex.BizObjects.Mapper.PrintTemplates;
using Veldabex.BizObjects.Mail.Senders;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// One instance covers one run of an action: the mandator, acting user, action type, training
    /// and target users, plus the mail switches. The per-user dictionaries, attachment lists and
    /// text properties must be filled before ExecuteAction, because the registration and mail steps
    /// read them while the run goes on.
    /// </summary>
    public class BOTrainingAction
    {
        /// <summary>
        /// Read-only snapshot of one training event, built from a DataRow. The mail code uses the
        /// typed properties for common values and FullData for columns that have no property.
        /// </summary>
        public class Training
        {
            private Guid _id;
            private Guid? _organizerId;
            private int? _bufferBefore;
            private int? _bufferAfter;
            private string _title;
            /// <summary>
            /// Kept whole so ICS, placeholder and location code can read columns with no typed
            /// property, such as isVirtual or trainingLocation_id.
            /// </summary>
            private DataRow _fullData;
            private BOTraining.WorkflowType _workflow;
            private DateTime _startDate;
            private DateTime _endDate;
            private string _tag;
            private string _externalLinkLabel;

            public Guid Id
            {
                get { return _id; }
            }

            public Guid? OrganizerId
            {
                get { return _organizerId; }
            }

            /// <summary>
            /// Resolves the sender address through the organizer unit's signature settings. It
            /// passes the mandator id, the organizer id and the mandator's default organizer
            /// address and friendly name, and keeps only the OUMailAddress part of the result.
            /// </summary>
            public System.Net.Mail.MailAddress GetOrganizerSenderMail(Mandator mandator)
            {
                return BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(mandator.Id, _organizerId,
                    mandator.MailDefaultOrganizerAddress, mandator.MailDefaultOrganizerFriendlyName).OUMailAddress;
            }

            /// <summary>
            /// Same lookup as GetOrganizerSenderMail, but with the mandator's ICS default address
            /// and friendly name. The Address of the result is what the calendar builders receive
            /// as the organizer address argument.
            /// </summary>
            public System.Net.Mail.MailAddress GetICSOrganizerSenderMail(Mandator mandator)
            {
                return BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(mandator.Id, _organizerId,
                    mandator.MailDefaultOrganizerAddressICS, mandator.MailDefaultOrganizerICSFriendlyName).OUMailAddress;
            }

            public int? BufferBefore
            {
                get { return _bufferBefore; }
            }

            public int? BufferAfter
            {
                get { return _bufferAfter; }
            }

            public string Title
            {
                get { return _title; }
            }

            public DataRow FullData
            {
                get { return _fullData; }
            }

            public BOTraining.WorkflowType Workflow
            {
                get { return _workflow; }
            }

            public DateTime StartDate
            {
                get { return _startDate; }
            }

            public DateTime EndDate
            {
                get { return _endDate; }
            }

            public string Tag
            {
                get { return _tag; }
            }

            /// <summary>
            /// Unlike the other properties this one has a public setter, so callers may replace the
            /// link after construction.
            /// </summary>
            public string ExternalLink { get; set; }

            public string ExternalLinkLabel
            {
                get { return _externalLinkLabel; }
            }

            public bool IsMicroTraining { get; private set; }

            public bool IsMsTeams { get; private set; }

            public bool IsVirtual { get; private set; }

            /// <summary>
            /// Stays Guid.Empty when the row has no invitationMailTemplate_id column.
            /// CalculateMailTemplateCodeKey treats Guid.Empty as no custom invitation template and
            /// falls back to the default key.
            /// </summary>
            public Guid InvitationMailTemplateId { get; private set; }

            /// <summary>
            /// Null both when the column is missing and when GetGuidNullable gives no value for it.
            /// </summary>
            public Guid? EventFeedbackId { get; private set; }

            /// <summary>
            /// The row must carry titleForLearners, bufferBefore, bufferAfter, startDate, endDate,
            /// tag and the micro-training and Teams columns, because these are read without a
            /// column check and a missing one throws. The optional columns (organizer, id or
            /// training_id, invitation template, external link, feedback) are checked first, and
            /// their properties keep their defaults when absent.
            /// </summary>
            public Training(DataRow fullData, BOTraining.WorkflowType workflow)
            {
                _fullData = fullData;
                // Both checks are needed: rows from different queries may lack the column, and
                // casting DBNull to Guid would throw.
                if (fullData.Table.Columns.Contains("organizer_id") && !_fullData.IsNull("organizer_id"))
                {
                    _organizerId = (Guid) _fullData["organizer_id"];
                }

                // The id comes from 'id' when present, otherwise from 'training_id'. With neither
                // column the Id stays Guid.Empty, and every later lookup by training id uses that
                // value.
                if (_fullData.Table.Columns.Contains("id"))
                {
                    _id = (Guid) _fullData["id"];
                }
                else if (_fullData.Table.Columns.Contains("training_id"))
                {
                    _id = (Guid)_fullData["training_id"];
                }
                _title = fullData["titleForLearners"].ToString();
                _bufferBefore = WELRODOR.Utils.CommonHelper.GetInt(fullData["bufferBefore"]);
                _bufferAfter = WELRODOR.Utils.CommonHelper.GetInt(fullData["bufferAfter"]);
                // The test runs on the string form. DBNull gives an empty string, so a missing
                // start date leaves _startDate at default(DateTime), and the end date then copies
                // that value as well.
                if (!string.IsNullOrEmpty(_fullData["startDate"].ToString()))
                    _startDate = (DateTime)_fullData["startDate"];
                // A missing end date takes the start date, so the event ends on the day it starts.
                if (!string.IsNullOrEmpty(_fullData["endDate"].ToString()))
                    _endDate = (DateTime)_fullData["endDate"];
                else
                    _endDate = _startDate;

                _workflow = workflow;
                _tag = fullData["tag"].ToString();
                if (fullData.Table.Columns.Contains("invitationMailTemplate_id"))
                    InvitationMailTemplateId = WELRODOR.Utils.CommonHelper.GetGuid(fullData["invitationMailTemplate_id"]);

                // Link and label are read only when both columns exist. A row with just one of
                // them leaves both unset, and each value is also skipped on its own when it is
                // DBNull.
                if (fullData.Table.Columns.Contains("externalLink") && fullData.Table.Columns.Contains("externalLinkLabel"))
                {
                    if (!_fullData.IsNull("externalLink"))
                        ExternalLink = _fullData["externalLink"].ToString();
                    if (!_fullData.IsNull("externalLinkLabel"))
                        _externalLinkLabel = _fullData["externalLinkLabel"].ToString();
                }

                // Both branches leave a definite value, so the property is null whenever the row
                // carries no feedback column.
                if (fullData.Table.Columns.Contains("eventFeedback_id"))
                {
                    EventFeedbackId = CommonHelper.GetGuidNullable(_fullData["eventFeedback_id"]);
                }
                else
                {
                    EventFeedbackId = null;
                }

                // These columns are read without a Contains check, so every row passed in must
                // have them. false is passed as the second argument to GetBool.
                IsMicroTraining = CommonHelper.GetBool(fullData[BOTraining.Columns.IsMicroTraining], false);
                IsMsTeams = CommonHelper.GetBool(fullData[BOTraining.Columns.IsMsTeams], false);
                // IsVirtual is read from the same column as IsMsTeams.
                IsVirtual = CommonHelper.GetBool(fullData[BOTraining.Columns.IsMsTeams], false);
            }
        }

        /// <summary>
        /// Flags enum: the seven base reasons use distinct powers of two so they can be combined,
        /// e.g. NoRoleFunction | NoUser is 96. The remaining members are aliases sharing those
        /// values, e.g. Closed, IsClosed and ITEM_IS_CLOSED are all 2. Because aliases share
        /// values, ToString on a value yields one of its names, not necessarily the one written in
        /// code.
        /// </summary>
        [Serializable]
        [Flags]
        public enum TrainingActionDenyReason
        {
            Unknown = 0,
            NoData = 1,
            IsClosed = 2,
            IsCancelled = 4,
            NotEnoughPlaces = 8,
            WronStatus = 16,
            NoRoleFunction = 32,
            NoUser = 64,
            None = Unknown,
            NO_ITEM = NoData,
            Closed = IsClosed,
            ITEM_IS_CLOSED = IsClosed,
            Cancelled = IsCancelled,
            ITEM_IS_CANCELLED = IsCancelled,
            NoFreeWaitListSeat = NotEnoughPlaces,
            WrongBookingStatus = WronStatus,
            USER_IS_BOOKED = WronStatus,
            LackingRights = NoRoleFunction,
            ACTION_USER_NOT_ALLOWED = NoRoleFunction,
            NO_USER = NoUser,
        }

        [Serializable]
        public enum ActionType
        {
            NoAction = 0,
            BOOK,
            WAIT,
            CANCEL,
            RESET,
            INVITE,
            INVITE_ACK,
            PARTICIPATED,
            PARTICIPATED_CANCEL,
            WAS_PRESENT,
            SENDINFO,
            NOTE,
            TRAINING_CLOSE,
            TRAINING_CANCEL,
            PRINT_CERTIFICATES,
            DELETE_FROM_WAITINGLIST,
            USER_DELETE_SELF_FROM_WAITINGLIST,
            USER_PUT_SELF_TO_WAITINGLIST,
            USER_CANCEL_SELF_BOOKING,
            USER_SELF_BOOKING,
            BOOKING_APPROVALS,
            USER_CONFIRM_INVITATION,
            USER_RESET_CANCEL_STATUS,
            USER_PARTICIPATION_TYPE_CHANGE,
            USER_REMOVE_FORM_WAITINGLIST,
            USER_REMOVE_FORM_SEAT,
            TRAINING
        }

        [Serializable]
        public enum TrainingActionPageMode
        {
            ChangeStatus,
            SendInvitations,
            SendInfos,
            PrintCertificates,
            EditNote,
            CancelTraining
        }

        /// <summary>
        /// Registered by GetMailBurstID as the generator code key of each mail burst created for a
        /// send-info run.
        /// </summary>
        public const string GENERATOR_CODEKEY = "AdminTrainingsUserList.SendInfo";

        private static readonly ILog log = log4net.LogManager.GetLogger(typeof(BOTrainingAction));
        private Mandator _mandator;
        private AppUser _appUser;
        private ActionType _actionType;
        /// <summary>
        /// Set only by the single-user constructor. ExecuteAction takes the single-user path
        /// whenever it has a value, and several mail methods key their attachment generator on it.
        /// </summary>
        private Nullable<int> _userID;
        /// <summary>
        /// Set only by the dictionary constructor, from the keys of the user-to-unit map. It is
        /// also handed to each mail context as the list of users.
        /// </summary>
        private List<int> _userIDs;
        private Training _training;
        /// <summary>
        /// Read only on the list path. The single-user, send-info and training-level steps send
        /// their mails whether or not this is set.
        /// </summary>
        private bool _sendEmailNotifications = true;
        /// <summary>
        /// Read only by SendICSNotification, which then returns early for users whose row has no
        /// e-mail address.
        /// </summary>
        private bool _ignoreMissingMailAddresses;
        private bool _onlyNotifyUsers;
        /// <summary>
        /// Read only by ExecuteSendInfo. With _onlyNotifyUsers it decides whether each user is
        /// mailed directly or only the gathered responsible addresses are mailed.
        /// </summary>
        private bool _onlyNotifyResponsible;

        /// <summary>
        /// Subject is used only by the send-info mails and the mail burst record. Reason is stored
        /// with every registered action, placed in the mail contexts, and becomes the body text of
        /// send-info mails.
        /// </summary>
        public string Subject { get; set; }
        public string Reason { get; set; }
        public string Expectations { get; set; }
        /// <summary>
        /// Passed only to the booking context built in SendGenericConfirmationMail.
        /// </summary>
        public string UrlRoot { get; set; }

        /// <summary>
        /// Mapping user_id to session-code, only neccessary for ActionType.BOOK
        /// </summary>
        private Dictionary<int, string> _virtualClassroomSessionCodes = new Dictionary<int, string>();

        /// <summary>
        /// Mapping user_id to session-code, only neccessary for ActionType.BOOK
        /// </summary>
        public Dictionary<int, string> VirtualClassroomSessionCodes
        {
            get { return _virtualClassroomSessionCodes; }
            set { _virtualClassroomSessionCodes = value; }
        }

        private Dictionary<int, string> _virtualSessionLinks = new Dictionary<int, string>();
        public Dictionary<int, string> VirtualSessionLinks
        {
            get { return _virtualSessionLinks; }
            set { _virtualSessionLinks = value; }
        }

        /// <summary>
        /// Pro Benutzer, welche buchende OU verwendet werden soll
        /// (nur fuer BOOK und WAS_PRESENT verwendet)
        /// </summary>
        private Dictionary<int, Guid?> _bookingOus = new Dictionary<int, Guid?>();
        /// <summary>
        /// RegisterTrainingAction reads this map for BOOK and WAS_PRESENT. The dictionary
        /// constructor assigns the caller's map here, so later changes by the caller are seen by
        /// the action.
        /// </summary>
        public Dictionary<int, Guid?> BookingOus
        {
            get { return _bookingOus; }
            set { _bookingOus = value; }
        }

        /// <summary>
        /// These ids and names, together with the three optional list-attachment ids below, are
        /// handed to the attachment generators built for the user, admin and trainer mails.
        /// </summary>
        private List<Guid> _attachmentFileIDs = new List<Guid>();
        public List<Guid> AttachmentFileIDs
        {
            get { return _attachmentFileIDs; }
            set { _attachmentFileIDs = value; }
        }

        private List<String> _attachmentFileNames = new List<String>();
        public List<String> AttachmentFileNames
        {
            get { return _attachmentFileNames; }
            set { _attachmentFileNames = value; }
        }

        public bool NoCreditpoints { get; set; }

        /// <summary>
        /// Optional file ids of generated participant, expectation and overnight lists, passed
        /// along to each attachment generator.
        /// </summary>
        public Guid? AttachmentFileIDParticipantsList { get; set; }

        public Guid? AttachmentFileIDExpectationsList { get; set; }

        public Guid? AttachmentFileIDOvernighList { get; set; }

        /// <summary>
        /// Base constructor. With neither a user id nor a user map set, ExecuteAction skips both
        /// user paths and runs only the training-level step.
        /// </summary>
        public BOTrainingAction(Mandator mandator, AppUser appUser, ActionType actionType, Training training, bool sendEmailNotifications, bool ignoreMissingMailAddresses, bool onlyNotifyUsers, bool onlyNotifyResponsible)
        {
            _mandator = mandator;
            _appUser = appUser;
            _actionType = actionType;
            _training = training;
            _sendEmailNotifications = sendEmailNotifications;
            _ignoreMissingMailAddresses = ignoreMissingMailAddresses;
            _onlyNotifyUsers = onlyNotifyUsers;
            _onlyNotifyResponsible = onlyNotifyResponsible;
        }

        /// <summary>
        /// Single-user form. ExecuteAction registers the action for this user and mails through the
        /// learner or invitation confirmation templates.
        /// </summary>
        public BOTrainingAction(Mandator mandator, AppUser appUser, ActionType actionType, int userID, Training training, bool sendEmailNotifications, bool ignoreMissingMailAddresses, bool onlyNotifyUsers, bool onlyNotifyResponsible)
            : this(mandator, appUser, actionType, training, sendEmailNotifications, ignoreMissingMailAddresses, onlyNotifyUsers, onlyNotifyResponsible)
        {
            _userID = userID;
        }

        /// <summary>
        /// List form used for BOOK, WAS_PRESENT and bulk actions. With SENDINFO this form sends
        /// info mails instead of registering actions.
        /// </summary>
        public BOTrainingAction(Mandator mandator, AppUser appUser, ActionType actionType, Dictionary<int, Guid?> userOUs, Training training, bool sendEmailNotifications, bool ignoreMissingMailAddresses, bool onlyNotifyUsers, bool onlyNotifyResponsible)
            : this(mandator, appUser, actionType, training, sendEmailNotifications, ignoreMissingMailAddresses, onlyNotifyUsers, onlyNotifyResponsible)
        {
            // The dictionary keys become the user list, and the same dictionary serves as the
            // booking units per user.
            _bookingOus = userOUs;

            _userIDs = userOUs.Keys.ToList();
            _bookingOus = userOUs;
        }

        /// <summary>
        /// Runs the user actions for a single user or a user list first. The training-level step
        /// then always follows, whichever branch ran.
        /// </summary>
        public void ExecuteAction()
        {
            // A single user id takes precedence. The user list is used only when no single id was
            // set, and with neither only the training-level step runs.
            if (_userID != null)
            {
                ExecuteActionWithSingleUser();
            }
            else if (_userIDs != null)
            {
                // SENDINFO only mails. It registers no action for the users in the list.
                if (_actionType == ActionType.SENDINFO)
                {
                    ExecuteSendInfo();
                }
                else
                {
                    ExecuteActionWithListOfUsers();
                }
            }
            ExecuteActionWithoutUsers();
        }

        /// <summary>
        /// Only TRAINING_CANCEL does anything here. For every other action type this step returns
        /// without effect, so calling it unconditionally from ExecuteAction is harmless.
        /// </summary>
        private void ExecuteActionWithoutUsers()
        {
            if (_actionType == ActionType.TRAINING_CANCEL)
            {
                if (BOTrainingLocations.GetRoomsForTraining(_training.Id).Rows.Count > 0) //Only if rooms for this training booked
                {
                    SendConfirmationMailRoomsCanceled();
                }
                if (BOTrainingLocations.GetMediaForItem(_training.Id).Rows.Count > 0) //Only if media for this training booked
                {
                    SendConfirmationMailMediaCanceled();
                }
            }
        }

        /// <summary>
        /// INVITE_ACK confirms an invitation and sends only the confirmation mail. Every other
        /// single-user action goes through the learner mail path, which also sends calendar mails
        /// for BOOK and CANCEL.
        /// </summary>
        private void ExecuteActionWithSingleUser()
        {
            if (_actionType == ActionType.INVITE_ACK)
            {
                // An invitation confirmation is stored as done by the mandator's script user, not
                // by the acting user.
                RegisterTrainingAction((int) _userID, _appUser.Mandator.ScriptUser.UserId);
                SendConfirmationMail();
            }
            else
            {
                // Other single-user actions are recorded as done by the acting user, and the mails
                // follow only after the action is stored.
                RegisterTrainingAction((int)_userID, _appUser.UserId);
                SendMailParticipantAction();
            }
        }

        /// <summary>
        /// Sends the INVITE_ACK template with the confirming user as affected user and as sentByID.
        /// The MailRecipient passed in carries only the acting user's language, and
        /// TrainingEventMailFactory is built with false here.
        /// </summary>
        private void SendConfirmationMail()
        {
            var fullData = BOUser.SelectByID((int) _userID);
            var placeholderCombiner =
                new MessagePlaceholderCombiner<ITrainingModelContext>(
                    new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, "", _userID, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId), new TrainingEventMailFactory(false), new ActionExecutingUser());

            var mailSender = new CoordinatedMailSender("AdminTool.Inhalt.Trainings.UserList.INVITE_ACK",
                placeholderCombiner._baseContext, placeholderCombiner);

            var mailData = new MailRecipient
            {
                LanguageId = _appUser.LanguageId
            };
            // The generator is keyed on the single user when one is set, otherwise on the acting
            // user. In this path _userID is always set, so it is the confirming user.
            var attachmentGenerator = new TrainingActionAttachmentGenerator(_userID != null ? (int) _userID : _appUser.UserId, _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

            mailSender.SendEmail(mailData, sentByID: _userID, emailAttachmentGenerator: attachmentGenerator);
        }

        /// <summary>
        /// Sends up to three mails for a learner action: one from
        /// 'Learner.Trainings.Main.Command.&lt;action&gt;', one from
        /// 'Learner.Trainings.Main.User.Command.&lt;action&gt;', and for BOOK and CANCEL a calendar
        /// mail. For example BOOK gives 'Learner.Trainings.Main.Command.BOOK' and
        /// 'Learner.Trainings.Main.User.Command.BOOK'. The first two mails are not guarded, so an
        /// exception there stops the method before the calendar mail.
        /// </summary>
        private void SendMailParticipantAction()
        {
            // Both values start from the acting user and are replaced from the subject user's row
            // when a single user is set. The row's Language_ID is read with the acting user's
            // language as the default argument, and languageId is used for the calendar mail.
            int languageId = _appUser.LanguageId;
            string email = _appUser.LogonName;
            if (_userID != null)
            {
                DataRow dataRow = BOUser.SelectByID((int)_userID);
                languageId = CommonHelper.GetInt(dataRow["Language_ID"], _appUser.LanguageId);
                email = dataRow["descUserCn"].ToString();
            }

            // The raw event row, passed to the ICS builder further down.
            var training = _training.FullData;
            {
                // The two mail contexts differ only in the tenth argument: the acting user's id
                // here, null in the second block. This gives the two templates different user
                // data.
                MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner =
                    new MessagePlaceholderCombiner<ITrainingModelContext>(
                    new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, "", _appUser.UserId, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId), new TrainingModelMailFactory(), new ActionExecutingUser());

                var mailSender = new CoordinatedMailSender(string.Format("Learner.Trainings.Main.Command.{0}", _actionType.ToString()),
                    placeholderCombiner._baseContext, placeholderCombiner);

                var mailData = new MailRecipient
                {
                    LanguageId = _appUser.LanguageId
                };

                var attachmentGenerator = new TrainingActionAttachmentGenerator(_userID != null ? (int) _userID : _appUser.UserId, _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);
                mailSender.SendEmail(mailData, sentByID: _appUser.UserId, emailAttachmentGenerator: attachmentGenerator);
            }

            {
                // Second mail, from the user-facing command template. Its recipient data and
                // attachments match the first mail.
                MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner =
                    new MessagePlaceholderCombiner<ITrainingModelContext>(
                        new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType,
                            _userID, _userIDs, Reason, "", null, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId), new TrainingModelMailFactory(),
                        new ActionExecutingUser());

                var mailSender = new CoordinatedMailSender(
                    $"Learner.Trainings.Main.User.Command.{_actionType.ToString()}", placeholderCombiner._baseContext,
                    placeholderCombiner);

                var mailData = new MailRecipient
                {
                    LanguageId = _appUser.LanguageId
                };

                var attachmentGenerator = new TrainingActionAttachmentGenerator(_userID != null ? (int)_userID : _appUser.UserId, _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);
                mailSender.SendEmail(mailData, sentByID: _appUser.UserId, emailAttachmentGenerator: attachmentGenerator);
            }


            if (_actionType == ActionType.BOOK || _actionType == ActionType.CANCEL)
            {
                // Send ICS calendar item via mail
                try
                {
                    // BOOK maps to a REQUEST item and CANCEL to a CANCEL item. With BOOK the code
                    // key becomes 'Process.Inhalt.Trainings.UserList.BOOK.ICS.REQUEST', and with
                    // CANCEL 'Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL'.
                    AppointmentMailsICS.Method method = (_actionType == ActionType.BOOK) ? AppointmentMailsICS.Method.REQUEST : AppointmentMailsICS.Method.CANCEL;
                    string codeKey = string.Format("Process.Inhalt.Trainings.UserList.{0}.ICS.{1}", (_actionType == ActionType.BOOK) ? "BOOK" : "CANCEL", method.ToString());
                    // The calendar item carries the plain join link, without the HTML wrapper.
                    string url = (_userID != null) ? GetVirtualSessionLink((int)_userID, false) : string.Empty;
                    // The MIME type repeats the method, e.g. 'text/calendar; method=REQUEST', and
                    // is sent with the ICS text as an alternate view of the mail.
                    string contentType = string.Format("text/calendar; method={0}", method.ToString());
                    // Here the acting user's e-mail is passed as the recipient address argument,
                    // while SendICSNotification passes the subject user's address. The ICS
                    // organizer address comes from the organizer unit, and the reminder offset
                    // comes from the mandator setting.
                    string ICSRepresentation = AppointmentMailsICS.BuildICSItemFromTraining(training, method,
                        _appUser.Email, _training.GetICSOrganizerSenderMail(_mandator).Address, url, _mandator.TrainingNotificationsEmailICSReminderHoursBeforeStart);

                    var trainingmodelContext = new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, "", _appUser.UserId, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);
                    MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(
                        trainingmodelContext, new TrainingEventMailFactory(true), new ActionExecutingUser());

                    var mailSender = new CoordinatedMailSender(codeKey, trainingmodelContext, placeholderCombiner);

                    MailRecipient recipientData = new MailRecipient() { LanguageId = languageId };
                    mailSender.SendEmail(recipientData, sentByID: _appUser.UserId, emailAlternateViewContentType: contentType, emailAlternateViewContent: ICSRepresentation);
                }
                catch (Exception ex)
                {
                    // A failure of the calendar mail is only logged as a warning, so the stored
                    // action and the two mails already sent stand.
                    log.Warn("Could not send ICS mail to: " + _appUser.Email, ex);
                }
            }
        }

        /// <summary>
        /// Returns an empty string unless the event row's isVirtual flag is set and a session code
        /// exists for the user. It then asks the virtual classroom API built for the mandator and
        /// acting user for a join URL. When asHtml is true, a non-empty URL is wrapped in an anchor
        /// with a localized label.
        /// </summary>
        private string GetVirtualSessionLink(int user_id, bool asHtml = true)
        {
            string sessionLink = string.Empty;
            if (CommonHelper.GetBool(_training.FullData["isVirtual"], false))
            {
                // The session code is read from storage per user and training, not from the
                // VirtualClassroomSessionCodes map on this instance.
                string sessionCode = BOTraining.GetTrainingEventUserSessionCode(user_id, _training.Id);
                if (!string.IsNullOrEmpty(sessionCode))
                {
                    sessionLink = VirtualClassRoomAPIFactory.CreateAPI(_mandator, _appUser).BuildJoinURL(sessionCode);
                    // The non-short-circuit '&' evaluates both sides. The result is the same as
                    // with '&&'.
                    if (!string.IsNullOrEmpty(sessionLink) & asHtml)
                    {
                        sessionLink = $"<a href='{sessionLink}'>{_appUser.ResourceString("MailTemplate.AdminTool.Label.virtualSessionLink")}</a>";
                    }
                }
            }
            return sessionLink;
        }

        /// <summary>
        /// One mail burst is registered before the loop, so every mail of this run shares its id.
        /// mailAddresses starts null and goes into each GetNotificationMailAddresses call, which
        /// returns the table through the out parameter. The table one call returns is therefore the
        /// input of the next.
        /// </summary>
        private void ExecuteSendInfo()
        {
            DataTable mailAddresses = null;

            // Registered even when the list is empty, because registration comes before the loop.
            Guid mailBurstID = GetMailBurstID();
            foreach (int currentUserID in _userIDs)
            {
                // Users are mailed directly unless only the responsible persons are to be
                // notified. In that case their addresses are gathered into one table and mailed
                // once below.
                if (!_onlyNotifyResponsible || _onlyNotifyUsers)
                {
                    SendInfoMail(currentUserID, mailBurstID);
                }
                else
                {
                    RefactoredVeldabexMailMessage.GetNotificationMailAddresses(_mandator, _training.FullData, currentUserID, mailAddresses, out mailAddresses, false, false, false, false, false, false, true);
                }
            }
            // The table stays null when every user was mailed directly, so no responsible-person
            // mail goes out then.
            if (mailAddresses != null)
            {
                SendInfoMail(mailAddresses, mailBurstID);
            }
        }

        /// <summary>
        /// Filters an uploaded user list down to users who would get a BOOK or WAS_PRESENT action,
        /// then validates them against the training and returns their statuses. Users are dropped
        /// silently for a blank logon. They are dropped with a warning when no id was resolved,
        /// when they are not assigned (outside micro trainings), when an MS Teams event finds no
        /// business e-mail, or when their last status is cancelled.
        /// </summary>
        public static List<TrainingActionUserStatus> GetUsersForExecuteActionUsersUpload(AppUser currentUser, List<UserBasicDetails> usersFromFile, TrainingEventBasicModel trainingModel)
        {
            List<int> userIdsForExecution = new List<int>();
            if (!usersFromFile.Any())
            {
                log.Warn("Provided list of imported usernames is empty");
                return new List<TrainingActionUserStatus>();
            }

            // Fetched once before the loop. It is used only for non-micro trainings, since micro
            // trainings accept users without an assignment.
            var allUsersIdsAvailableForTraining = BOItems.GetAllUsersIdsAvailableForTraining(trainingModel.Id.Value);

            // Compared against the database clock, not the web server's clock, so the started
            // check matches the times stored with the event.
            bool trainingHasStarted = trainingModel.StartDate < Database.GetDatabaseTime();
            bool isMicroTraining = trainingModel.IsMicroTraining;
            bool isMsTeams = trainingModel.IsMsTeams;

            foreach (var userFromFile in usersFromFile)
            {
                if (string.IsNullOrWhiteSpace(userFromFile.Logon))
                    continue;

                if (!userFromFile.UserId.HasValue)
                {
                    log.Warn($"Uploaded user {userFromFile.Logon} from the file is not found in the database in mandator {currentUser.Mandator.Name}");
                    continue;
                }

                int userIdFromFile = userFromFile.UserId.Value;
                if (!isMicroTraining && !allUsersIdsAvailableForTraining.Contains(userIdFromFile))
                {
                    log.Warn($"Uploaded user {userFromFile.Logon} from the file is not assigned to the training {trainingModel.Title}");
                    continue;
                }

                if (isMsTeams && string.IsNullOrEmpty(userFromFile.BusinessEmail))
                {
                    log.Warn($"Uploaded user {userFromFile.Logon} from the file does not have a business email address");
                    continue;
                }

                // One status query per uploaded user, each on its own connection.
                var lastStatus = GetUserLastTrainingBookingStatus(currentUser.MandantId, trainingModel.Id.Value, userIdFromFile);
                if (lastStatus == BOTraining.BookingStatus.S60_CANCELLED)
                {
                    log.Warn($"User {userFromFile} has S60_CANCELLED training booking status for the training {trainingModel.Title}");
                    continue;
                }

                // Started trainings and micro trainings are treated as already held, so the upload
                // records attendance instead of a booking.
                BOTrainingAction.ActionType? trainingActionType = CalculateTrainingActionTypeForUploadFile(lastStatus, trainingHasStarted || isMicroTraining);
                // Only the presence of an action type matters here. The chosen type is not kept
                // with the user, so the caller has to decide again which action to run.
                if (trainingActionType != null)
                {
                    userIdsForExecution.Add(userIdFromFile);
                }
            }

            if (userIdsForExecution.Count == 0)
                return new List<TrainingActionUserStatus>();

            // Validation takes the mandator's multi-mandator setting. A failed result gives an
            // empty list rather than an error, the same as an upload with no usable users.
            var userStatuses = BOTraining.GetUsersForTrainingForValidation(trainingModel.Id.Value, userIdsForExecution, currentUser.Mandator.TrainingsMultiMandator);
            if (userStatuses.Success)
            {
                // Outside micro trainings a user needs a booking unit, because BOOK and
                // WAS_PRESENT read BookingOus for every user.
                return userStatuses.Value.Where(u => isMicroTraining || u.BookingOrganisationUnitId.HasValue).ToList();
            }

            return new List<TrainingActionUserStatus>();
        }

        /// <summary>
        /// Returns BOOK for an event that has not passed and whose status is bookable, waiting or
        /// full, and WAS_PRESENT for a passed event whose status sorts before S82_NO_SHOW.
        /// Otherwise it returns null. The two ifs exclude each other through isTrainingPassed, so
        /// at most one of them assigns.
        /// </summary>
        private static ActionType? CalculateTrainingActionTypeForUploadFile(BOTraining.BookingStatus currentBookingStatus, bool isTrainingPassed)
        {
            ActionType? actionType = null;
            if (!isTrainingPassed)
            {
                // Only bookable, waiting or full users are booked by an upload. Other statuses are
                // left out.
                if (currentBookingStatus == BOTraining.BookingStatus.S20_BOOKABLE || currentBookingStatus == BOTraining.BookingStatus.S27_IS_WAITING || currentBookingStatus == BOTraining.BookingStatus.S70_FULL)
                {
                    actionType = ActionType.BOOK;
                }
            }
            // Relies on the enum order: every status before S82_NO_SHOW can still be marked
            // present.
            if (isTrainingPassed && currentBookingStatus < BOTraining.BookingStatus.S82_NO_SHOW)
            {
                actionType = ActionType.WAS_PRESENT;
            }
            return actionType;
        }

        /// <summary>
        /// Registers one burst with the subject, reason, comma-joined attachment names and database
        /// time. For example the names 'a.pdf' and 'b.pdf' are stored as 'a.pdf, b.pdf', and an
        /// empty list stores an empty string.
        /// </summary>
        private Guid GetMailBurstID()
        {
            Guid trainingId = _training.Id;
            return BOMailBurst.RegisterMailBurst(_mandator.Id, null, GENERATOR_CODEKEY, Subject, Reason,
                string.Join(", ", AttachmentFileNames), Database.GetDatabaseTime(),
                true, trainingId);
        }

        /// <summary>
        /// Sends the custom subject/body info mail to one user and, unless only users are to be
        /// notified, copies that user's notification addresses. Each DBNull field of the user row
        /// stays an empty string, and a DBNull gender stays Gender.Unknown.
        /// </summary>
        private void SendInfoMail(int userID, Guid burstID)
        {
            var dataRow = BOUser.SelectByID(userID);
            string email = string.Empty;
            string firstName = string.Empty;
            string lastName = string.Empty;
            string userCn = string.Empty;
            Gender gender = Gender.Unknown;
            if (dataRow["email"] != DBNull.Value)
            {
                email = dataRow["email"].ToString();
            }
            if (dataRow["firstname"] != DBNull.Value)
            {
                firstName = dataRow["firstname"].ToString();
            }
            if (dataRow["lastname"] != DBNull.Value)
            {
                lastName = dataRow["lastname"].ToString();
            }
            if (dataRow["descUserCn"] != DBNull.Value)
            {
                userCn = dataRow["descUserCn"].ToString();
            }
            if (dataRow["gender"] != DBNull.Value)
            {
                // Gender is parsed from the string form with 0 as the default argument and cast to
                // the enum.
                gender = (Gender)CommonHelper.GetInt(dataRow["gender"].ToString(), 0);
            }

            int languageId = CommonHelper.GetInt(dataRow["Language_ID"], _appUser.LanguageId);
            string mailTemplateCodeKey = "AdminTool.Inhalt.Trainings.UserList.Notification";

            string notificationMailAddresses = null;
            if (!_onlyNotifyUsers)
            {
                // The positional flags choose which groups of notification addresses are gathered
                // for this user. This overload returns one address string instead of filling a
                // table.
                notificationMailAddresses = RefactoredVeldabexMailMessage.GetNotificationMailAddresses(
                    _mandator, _training.FullData, userID, true, true, false, true, false, true, true
                );
                // An empty list of addresses becomes null, so the sender gets no empty copy list.
                if (notificationMailAddresses.Length == 0)
                {
                    notificationMailAddresses = null;
                }
            }

            // Without an '@' in the address no mail goes out for this user. The skip is only
            // logged.
            if (email != null && email.Contains("@"))
            {
                // The body is the Reason text followed by an '{attachment}' placeholder. For
                // example Reason 'Bring ID' gives 'Bring ID{attachment}', and an empty Reason
                // gives just the placeholder.
                string body = Reason + "{attachment}";
                TrainingModelContext trainingModelContext = new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, string.Empty, string.Empty, userID, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);
                // AffectedUserDetails supplies the recipient's address, name, logon, gender and
                // language to the placeholders, taken from the user row read above.
                trainingModelContext.AffectedUserDetails = new UserBasicDetails()
                {
                    BusinessEmail = email,
                    UserId = userID,
                    LanguageId = languageId,
                    FirstName = firstName,
                    LastName = lastName,
                    Logon = userCn,
                    Gender = gender
                };

                MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(trainingModelContext, new TrainingEventMailFactory(true), new ActionExecutingUser());

                // Besides the template key, the sender receives the explicit subject, body,
                // recipient address, copy addresses and burst id of this run.
                CustomSubjectBodyMailSender mailSender = new CustomSubjectBodyMailSender(mailTemplateCodeKey, trainingModelContext, placeholderCombiner, Subject, body, email, notificationMailAddresses, burstID);
                
                var mailData = new MailRecipient
                {
                    LanguageId = languageId,
                    UserId = userID,
                    FirstName = firstName,
                    LastName = lastName,
                    Logon = userCn,
                    Gender = gender
                };

                // Same choice as the ternaries elsewhere: the single user if set, otherwise the
                // acting user. On the send-info path no single user is set, so the acting user
                // keys the attachments.
                TrainingActionAttachmentGenerator attachmentGenerator =
                    new TrainingActionAttachmentGenerator(_userID ?? _appUser.UserId, _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

                mailSender.SendEmail(mailData, sentByID: userID, emailAttachmentGenerator: attachmentGenerator);
            }
            else
            {
                log.WarnFormat("No {1} sent for training {2} because user {0} has no valid email address", userID, _actionType.ToString(), _training.Id);
            }
        }

        /// <summary>
        /// Mails each address in the gathered responsible-person table once, with the run's subject
        /// and body. Rows with a DBNull address, an empty address or one without '@' are logged and
        /// skipped.
        /// </summary>
        private void SendInfoMail(DataTable mailAddresses, Guid burstID)
        {
            // Addresses are sent only once each, even when several users share a responsible
            // person.
            HashSet<string> mailAddressesSent = new HashSet<string>();
            string mailTemplateCodeKey = "AdminTool.Inhalt.Trainings.UserList.Notification";
            string body = Reason + "{attachment}";
            foreach (DataRow row in mailAddresses.Rows)
            {
                string email = null;
                if (!row.IsNull("email"))
                {
                    email = row["email"].ToString();
                    if (!string.IsNullOrEmpty(email)
                        && email.Contains("@"))
                    {
                        if (!mailAddressesSent.Contains(email))
                        {
                            // The context carries no affected user id, because the mail goes to an
                            // address from the table rather than to one listed user.
                            TrainingModelContext trainingModelContext = new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, string.Empty, null, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);

                            MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(trainingModelContext, new TrainingModelMailFactory(), new ActionExecutingUser());
                            CustomSubjectBodyMailSender mailSender = new CustomSubjectBodyMailSender(mailTemplateCodeKey, trainingModelContext, placeholderCombiner, Subject, body, email, string.Empty, burstID);
                            var mailData = new MailRecipient
                            {
                                LanguageId = _appUser.LanguageId
                            };

                            TrainingActionAttachmentGenerator attachmentGenerator =
                                new TrainingActionAttachmentGenerator(_userID ?? _appUser.UserId,
                                    _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

                            // No sentByID is passed for these mails, unlike the per-user info
                            // mail.
                            mailSender.SendEmail(mailData, emailAttachmentGenerator: attachmentGenerator);
                            
                            // Recorded only after SendEmail returns. An exception from the send
                            // leaves the loop, and later rows are not mailed.
                            mailAddressesSent.Add(email);
                        }
                    }
                    else
                    {
                        log.WarnFormat("No {0} sent for training {2} because of invalid notification address: {1}", _actionType.ToString(), GetDataRowContents(row), _training.Id);
                    }
                }
                else
                {
                    log.WarnFormat("No {0} sent for training {1} because there was no mail-address to send to (other recipients may have worked)", _actionType.ToString(), _training.Id);
                }
            }
        }

        /// <summary>
        /// Each user is registered before that user's mails. If registration or a mail throws for
        /// one user, earlier users stay stored and mailed and later users are not touched. The
        /// trainer and presence mails after the loop then do not go out either.
        /// </summary>
        private void ExecuteActionWithListOfUsers()
        {
            foreach (int userID in _userIDs)
            {
                RegisterTrainingAction(userID, _appUser.UserId);
                if (_sendEmailNotifications)
                {
                    // Actions without a case here, such as WAS_PRESENT or PARTICIPATED, send no
                    // per-user mail.
                    switch (_actionType)
                    {
                        // Waiting list entries send no mail.
                        case ActionType.WAIT:
                            break;

                        // For BOOK the order is: user confirmation, calendar request, the
                        // preconditions mail if needed, then the admin notice.
                        case ActionType.BOOK:
                            SendGenericConfirmationMail(userID);
                            SendICSNotification(userID, _training.Id);
                            // In push workflows a booked user who has not met the preconditions
                            // also gets the preconditions mail.
                            if (_training.Workflow == BOTraining.WorkflowType.Push && !HasMetPreconditions(_training.Id, userID))
                            {
                                SendTestNotPassedMail(userID);
                            }

                            SendGenericConfirmationMailForAdmins(userID, "AdminTool.Inhalt.Trainings.UserList.BOOK.Admin");
                            break;

                        case ActionType.CANCEL:
                            SendGenericConfirmationMail(userID);
                            SendICSNotification(userID);
                            SendGenericConfirmationMailForAdmins(userID,
                                "AdminTool.Inhalt.Trainings.UserList.CANCEL.Admin");
                            break;

                        case ActionType.TRAINING_CANCEL:
                            SendGenericConfirmationMail(userID);
                            SendICSNotification(userID);
                            SendGenericConfirmationMailForAdmins(userID,
                                "AdminTool.Inhalt.Trainings.UserList.TRAINING_CANCEL.Admin");
                            break;

                        // RESET notifies admins only in push workflows. The user mail is sent in
                        // every workflow.
                        case ActionType.RESET:
                            SendGenericConfirmationMail(userID);
                            if (_training.Workflow == BOTraining.WorkflowType.Push)
                            {
                                SendGenericConfirmationMailForAdmins(userID, "AdminTool.Inhalt.Trainings.UserList.RESET.Admin");
                            }
                            break;

                        // Invitations mail the user through CalculateMailTemplateCodeKey, which
                        // can pick the training's own invitation template.
                        case ActionType.INVITE:
                            SendGenericConfirmationMail(userID);
                            SendGenericConfirmationMailForAdmins(userID, "AdminTool.Inhalt.Trainings.UserList.INVITE.AdminNotification");
                            break;
                    }
                }
            }
            // Trainer and presence mails go out once per call, after all users are stored.
            if (_sendEmailNotifications)
            {
                switch (_actionType)
                {
                    case ActionType.INVITE:
                        SendTrainerNotificationInvitation();
                        break;

                    case ActionType.WAS_PRESENT:
                        SendPresenceMail(_userIDs);
                        break;
                }
            }
        }

        /// <summary>
        /// Builds a booking context for the user in the user's language and asks BOTraining for the
        /// recipient data. The mail is sent only when that succeeds. Otherwise the error is logged
        /// and nothing is thrown, so the list loop goes on with the next step.
        /// </summary>
        private void SendGenericConfirmationMail(int userId)
        {
            var mailTemplateCodeKey = CalculateMailTemplateCodeKey();
            // The user row is read only for Language_ID, with the acting user's language as the
            // default argument. For every action the booking state passed is Undefined and the
            // overnight option is Overnight_StayRequested.
            var trainingmodelContext = new TrainingItemBookingContext(userId, CommonHelper.GetInt(BOUser.SelectByID(userId)["Language_ID"], _appUser.LanguageId), _training.Id, BookingState.Undefined, _appUser, Reason, Expectations, BOTraining.OvernightOption.Overnight_StayRequested, null, null, null, _mandator, null, _training.Id, eventOrganizerId: _training.OrganizerId) {UrlRoot = UrlRoot};

            var placeholderCombiner =
                new MessagePlaceholderCombiner<ITrainingActionContext>(
                    trainingmodelContext, new TrainingMailFactory(), new ActionExecutingUser());

            if (_actionType == ActionType.INVITE)
            {
                // Invitation mails force the attachmentInvitation placeholder into the combined
                // placeholders.
                placeholderCombiner.ForcePlaceholder("attachmentInvitation");
            }

            var mailSender = new CoordinatedMailSender(mailTemplateCodeKey, trainingmodelContext, placeholderCombiner);

            var mailGenerationResult = BOTraining.GetTrainingMailRecipientData(trainingmodelContext);
            if (mailGenerationResult.Success)
            {
                var attachmentGenerator = new TrainingActionAttachmentGenerator(_userID ?? _appUser.UserId, _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

                mailSender.SendEmail(mailGenerationResult.Value, sentByID: userId, emailAttachmentGenerator: attachmentGenerator);
            }
            else
            {
                log.Error(mailGenerationResult.Error);
            }
        }

        /// <summary>
        /// Determines the template to use for the action mail or invitation mail
        /// </summary>
        /// <returns>The codekey of the template to use</returns>
        private string CalculateMailTemplateCodeKey()
        {
            // A template set on the training replaces the default only for invitations.
            if (_actionType == ActionType.INVITE && _training.InvitationMailTemplateId != Guid.Empty)
            {
                // The Codekey column of the stored template row replaces the default key.
                return BOMailTemplates.GetTemplate(_training.InvitationMailTemplateId)[BOMailTemplates.Columns.Codekey].ToString();
            }
            else
            {
                // Default key from the action name, e.g. CANCEL gives
                // 'AdminTool.Inhalt.Trainings.UserList.CANCEL'.
                return string.Format("AdminTool.Inhalt.Trainings.UserList.{0}", _actionType);
            }
        }

        /// <summary>
        /// Builds the url for the confirmation of an invitation
        /// </summary>
        /// <param name="urlRoot">The server url used as base for the invitation page</param>
        /// <param name="trainingId">Selected training</param>
        /// <param name="userId">Invited user</param>
        /// <returns>Full url to confirm invitation</returns>
        public static string GetConfirmationLink(string urlRoot, Guid trainingId, int userId)
        {
            // Returns null when no INVITE identifier is found for the user. urlRoot is joined
            // without a separator, so a root ending in '/app/' gives
            // '/app/Anonym/AcknowledgeTrainingInvitation.aspx?id=' followed by the identifier.
            Guid? guid = GetInvitationIdentifier(trainingId, userId);
            if (guid.HasValue)
            {
                return urlRoot + "Anonym/AcknowledgeTrainingInvitation.aspx?id=" + guid.ToString();
            }
            return null;
        }

        /// <summary>
        /// Returns null if either coordinate is missing. Example: base '/site/', latitude '48,1'
        /// and longitude '11,5' give
        /// '/site/LearnerDesktop/Content/FullPageMap.aspx?mlat=48.1&amp;mlon=11.5&amp;zoom=14'.
        /// </summary>
        public static string GetLocationMapLink(string baseUrl, string latitude, string longitude, int zoom = 14)
        {
            if (string.IsNullOrEmpty(latitude) || string.IsNullOrEmpty(longitude))
            {
                return null;
            }
            // Removes one trailing slash so the path is not joined with a double slash. A lone "/"
            // becomes empty.
            if (baseUrl.EndsWith("/"))
                baseUrl = baseUrl.Length > 1 ? baseUrl.Substring(0, baseUrl.Length - 1) : string.Empty;

            // Decimal commas become points so coordinates work in the query string whatever the
            // culture.
            string url = baseUrl + "/LearnerDesktop/Content/FullPageMap.aspx?mlat=" + latitude.Replace(',', '.') + "&mlon=" + longitude.Replace(',', '.') + "&zoom=" + zoom;
            return url;
        }

        /// <summary>
        /// Sends the given admin template about one affected user in the acting user's language.
        /// Only user id, first name and last name are set on AffectedUserDetails, and the affected
        /// user is also passed as sentByID.
        /// </summary>
        private void SendGenericConfirmationMailForAdmins(int userID, string key)
        {
            DataRow dataRow = BOUser.SelectByID(userID);
            var trainingModelContext = new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, string.Empty, userID, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);
            trainingModelContext.AffectedUserDetails = new UserBasicDetails()
            {
                UserId = userID,
                FirstName = dataRow["firstname"].ToString(),
                LastName = dataRow["lastname"].ToString()
            };
            MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(
                trainingModelContext, new TrainingEventMailFactory(false), new ActionExecutingUser());
            var mailSender = new CoordinatedMailSender(key, trainingModelContext, placeholderCombiner);
                
            // MailTemplate verwenden
            MailRecipient dataForMailRecipient = new MailRecipient() { LanguageId = _appUser.LanguageId };

            TrainingActionAttachmentGenerator attachmentGenerator =
                new TrainingActionAttachmentGenerator(userID, _training.Id, AttachmentFileIDs, AttachmentFileNames,
                    AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

            mailSender.SendEmail(dataForMailRecipient, sentByID: userID, emailAttachmentGenerator: attachmentGenerator);
        }
        
        /// <summary>
        /// Lists the blocking precondition items for the user and sends the PreconditionsNotMet
        /// template in the user's language. The mandator's default language is the default argument
        /// when the row gives none.
        /// </summary>
        private void SendTestNotPassedMail(int userID)
        {
            DataRow dataRow = BOUser.SelectByID(userID);
            string failedPreconditionItems;

            // The list text goes into the context in the slot after the affected user id, where
            // the other calls pass null.
            failedPreconditionItems = FillFailedPreconditions(_mandator.Id, _training.Id, userID);

            int languageId = CommonHelper.GetInt(dataRow["Language_ID"], _appUser.Mandator.DefaultLanguageId);

            MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner =
                new MessagePlaceholderCombiner<ITrainingModelContext>(
                    new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, string.Empty, userID, failedPreconditionItems, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId), new TrainingEventMailFactory(true), new ActionExecutingUser());

            var mailSender = new CoordinatedMailSender("AdminTool.Inhalt.Trainings.UserList.BOOK.PreconditionsNotMet",
                placeholderCombiner._baseContext, placeholderCombiner);

            MailRecipient dataForMailRecipient = new MailRecipient() { LanguageId = languageId };

            TrainingActionAttachmentGenerator attachmentGenerator =
                new TrainingActionAttachmentGenerator((_userID != null ? (int)_userID : _appUser.UserId),
                    _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);
            mailSender.SendEmail(dataForMailRecipient, sentByID: userID, emailAttachmentGenerator: attachmentGenerator);
        }

        /// <summary>
        /// Sends one trainer notice per list run, after all users are stored. The context carries
        /// the literal 'Trainers' in one of its text slots and no affected user.
        /// </summary>
        private void SendTrainerNotificationInvitation()
        {
            MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner =
                new MessagePlaceholderCombiner<ITrainingModelContext>(
                    new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, string.Empty, null, string.Empty, "Trainers", string.Empty, null, _training.Id, eventOrganizerId: _training.OrganizerId), new TrainingModelMailFactory(), new ActionExecutingUser());

            var mailSender = new CoordinatedMailSender("AdminTool.Inhalt.Trainings.UserList.INVITE.TrainerNotification",
                placeholderCombiner._baseContext, placeholderCombiner);

            MailRecipient dataForMailRecipient = new MailRecipient() { LanguageId = _appUser.LanguageId };

            TrainingActionAttachmentGenerator attachmentGenerator =
                new TrainingActionAttachmentGenerator(_userID != null ? (int) _userID : _appUser.UserId,
                    _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

            mailSender.SendEmail(dataForMailRecipient, sentByID: _userID, emailAttachmentGenerator: attachmentGenerator);
        }

        /// <summary>
        /// Returns true when the answer is false or null, and false only when the module service
        /// reports the training as blocked for the user. null is passed as the first argument.
        /// </summary>
        public static bool HasMetPreconditions(Guid training_id, int userID)
        {
            bool? ret = BOModules.Instance.IsModuleItemBlockedByPrecondition(null, userID, training_id);

            // An unknown blocking state (null) counts as met.
            return (!ret.HasValue || (!ret.Value));
        }

        /// <summary>
        /// Example: rows (A, x), (A, y), (B, z) give a blank line, 'A', '- x', '- y', a blank line,
        /// 'B', '- z', each on its own line. An empty table gives an empty string.
        /// </summary>
        public static string FillFailedPreconditions(Guid mandator_id, Guid training_id,
            int userID)
        {
            string moduleTitle = null;
            var failedPreconditions =
                BOModules.Instance.GetBlockingModuleItems(mandator_id, null, userID, training_id);
            StringBuilder ret = new StringBuilder();
            foreach (DataRow row in failedPreconditions.Rows)
            {
                // Rows are expected sorted by module, so each module title is written once above
                // its items.
                if (moduleTitle != row["moduleTitleForLearners"].ToString())
                {
                    moduleTitle = row["moduleTitleForLearners"].ToString();
                    ret.AppendLine();
                    ret.AppendLine(moduleTitle);
                }
                ret.AppendLine("- " + row["itemTitleForLearners"].ToString());
            }
            return ret.ToString();
        }

        /// <summary>
        /// Sends the calendar mail for one user of a list action. The subject user's e-mail goes
        /// into the ICS item, and the user's language is chosen for the mail.
        /// </summary>
        private void SendICSNotification(int userID, Guid? trainingId = null)
        {
            var dataRow = BOUser.SelectByID(userID);
            // BOOK gives REQUEST and every other action CANCEL. For TRAINING_CANCEL the key
            // therefore becomes 'Process.Inhalt.Trainings.UserList.CANCEL.ICS.CANCEL'.
            var method = (_actionType == ActionType.BOOK) ?
                (AppointmentMailsICS.Method.REQUEST) :
                (AppointmentMailsICS.Method.CANCEL);

            string codeKey = string.Format("Process.Inhalt.Trainings.UserList.{0}.ICS.{1}",
                (_actionType == ActionType.BOOK) ? "BOOK" : "CANCEL", method.ToString());

            int languageId = CommonHelper.GetInt(dataRow["Language_ID"], _appUser.LanguageId);

            // Without an address the ICS mail is still built with a null recipient unless missing
            // addresses are to be ignored.
            string receiverMailAddress = null;
            if ((dataRow["email"] != DBNull.Value) && !string.IsNullOrEmpty(dataRow["email"].ToString()))
            {
                receiverMailAddress = dataRow["email"].ToString();
            }
            else if (_ignoreMissingMailAddresses)
            {
                return;
            }

            string url = GetVirtualSessionLink(userID, false);
            string contentType = string.Format("text/calendar; method={0}", method);
            string ICSRepresentation = AppointmentMailsICS.BuildICSItemFromTraining(_training.FullData, method,
                receiverMailAddress, _training.GetICSOrganizerSenderMail(_mandator).Address, url, _mandator.TrainingNotificationsEmailICSReminderHoursBeforeStart);

            var trainingmodelContext = new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, string.Empty, userID, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);
            MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(
                trainingmodelContext, new TrainingEventMailFactory(true), new ActionExecutingUser());

            var mailSender = new CoordinatedMailSender(codeKey,
                trainingmodelContext, placeholderCombiner);

            MailRecipient recipientData = new MailRecipient() { LanguageId = languageId };

                mailSender.SendEmail(recipientData, sentByID: userID, emailAlternateViewContentType: contentType, emailAlternateViewContent: ICSRepresentation);
        }

        /// <summary>
        /// Groups users by their mandator and sends one WAS_PRESENT admin mail per mandator that
        /// lists its users. Example: users 1 and 2 of mandator M and user 3 of mandator N give two
        /// mails, the first listing two names. Each user row is read twice, once to group and once
        /// for the name.
        /// </summary>
        private void SendPresenceMail(List<int> users)
        {
            string mailTemplateCodeKey = "AdminTool.Inhalt.Trainings.UserList.WAS_PRESENT.Admin";

            // Presence mails are grouped per mandator of the attended users, so each mandator's
            // admins get one list.
            Dictionary<Guid, List<int>> notificationDict = new Dictionary<Guid, List<int>>();
            foreach (int userID in users)
            {
                Guid mandatorID = (Guid)BOUser.SelectByID(userID)["mandator_id"];
                if (!notificationDict.ContainsKey(mandatorID))
                {
                    notificationDict[mandatorID] = new List<int>();
                }
                notificationDict[mandatorID].Add(userID);
            }

            foreach (Guid mandatorId in notificationDict.Keys)
            {
                List<int> mandatorUsers = notificationDict[mandatorId];

                StringBuilder studentListContent = new StringBuilder();
                foreach (int userID in mandatorUsers)
                {
                    DataRow dataRow = BOUser.SelectByID(userID);
                    // The resource string is used as a composite format with the full name as its
                    // only argument. Each entry ends with '<br>' and a newline, so the list
                    // renders as HTML lines.
                    studentListContent.AppendFormat(_appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.WAS_PRESENT.Admin.ParticipantsListEntry") + "<br>\n", dataRow["firstname"].ToString() + " " + dataRow["lastname"].ToString());
                }
                
                // The context takes the group's mandator id instead of the run's mandator, and the
                // group's users as its user list.
                TrainingModelContext trainingModelContext = new TrainingModelContext(_training, _training.Id, mandatorId, _appUser.UserId, _actionType, _userID, mandatorUsers, Reason, string.Empty, null, string.Empty, studentListContent.ToString(), _appUser.Name, null, _training.Id, eventOrganizerId: _training.OrganizerId);
                MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(
                    trainingModelContext, new TrainingModelMailFactory(), new ActionExecutingUser());

                var mailSender = new CoordinatedMailSender(mailTemplateCodeKey,
                    trainingModelContext, placeholderCombiner);

                var mailData = new MailRecipient
                {
                    LanguageId = _appUser.LanguageId
                };

              TrainingActionAttachmentGenerator attachmentGenerator =
                new TrainingActionAttachmentGenerator(_appUser.UserId,
                    _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList, AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

              // No sentByID is passed, so the mail is not linked to one user.
              mailSender.SendEmail(mailData, emailAttachmentGenerator: attachmentGenerator);
            }
        }

        //Sends Mail to user/room about the cancelling of a training, where media+hardware was booked
        private void SendConfirmationMailMediaCanceled()
        {
            try
            {
                if (_training.FullData["trainingLocation_id"] == null)
                {
                    return;
                }

                // The media request template is used for the cancellation notice. Unlike the rooms
                // mail, no calendar view is attached.
                string mailTemplateCodeKey = "Training.MediaRequest";
                string roleName = "-";
                // The context gets the training location id in the slot where other calls pass the
                // training id, and '-' as the role name.
                TrainingModelContext trainingModelContext = new TrainingModelContext(_training, CommonHelper.GetGuid(_training.FullData["trainingLocation_id"]), _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs,
                    Reason, roleName, null, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);

                MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(
                    trainingModelContext, new TrainingModelMailFactory(), new ActionExecutingUser());

                var mailSender = new CoordinatedMailSender(mailTemplateCodeKey, trainingModelContext,
                    placeholderCombiner);

                MailRecipient mailData = new MailRecipient() { LanguageId = _appUser.LanguageId };

                TrainingActionAttachmentGenerator attachmentGenerator =
                    new TrainingActionAttachmentGenerator(_userID != null ? (int) _userID : _appUser.UserId,
                        _training.Id, AttachmentFileIDs, AttachmentFileNames, AttachmentFileIDParticipantsList,
                        AttachmentFileIDExpectationsList, AttachmentFileIDOvernighList);

                mailSender.SendEmail(mailData);
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed, so the training cancellation and the rooms
                // mail are not undone.
                log.Error(e);
            }

        }

        //Sends Mail to user/room about the cancelling of a training, where rooms were booked
        private void SendConfirmationMailRoomsCanceled()
        {
            try
            {
                if (_training.FullData["trainingLocation_id"] == null)
                {
                    return;
                }

                // The rooms mail carries a CANCEL calendar view built by the location code from
                // the same context.
                string mailTemplateCodeKey = "Training.CanceledRooms";
                TrainingModelContext trainingModelContext = new TrainingModelContext(_training, _training.Id, _mandator.Id, _appUser.UserId, _actionType, _userID, _userIDs, Reason, "", null, null, null, null, null, _training.Id, eventOrganizerId: _training.OrganizerId);

                MessagePlaceholderCombiner<ITrainingModelContext> placeholderCombiner = new MessagePlaceholderCombiner<ITrainingModelContext>(
                    trainingModelContext, new TrainingModelMailFactory(), new ActionExecutingUser());

                string strEmailAlternateViewContentType = null, strEmailAlternateViewContent = null;

                // The location's ICS content is created for the CANCEL method. Its MIME type and
                // text are sent as the mail's alternate view.
                ICSNotification iCSNotification = BOTrainingLocations.CreateICSNotificationStringsFromTrainingModel(_appUser, AppointmentMailsICS.Method.CANCEL, CommonHelper.GetGuid(_training.FullData["trainingLocation_id"].ToString()), trainingModelContext);

                strEmailAlternateViewContentType = iCSNotification.AlternateViewMIME;
                strEmailAlternateViewContent = iCSNotification.AlternateViewContents;


                var mailSender = new CoordinatedMailSender(mailTemplateCodeKey, trainingModelContext, placeholderCombiner);

                MailRecipient mailData = new MailRecipient() { LanguageId = _appUser.LanguageId };
                mailSender.SendEmail(mailData, emailAlternateViewContentType: strEmailAlternateViewContentType, emailAlternateViewContent: strEmailAlternateViewContent);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the media step in ExecuteActionWithoutUsers
                // still runs.
                log.Error(e);
            }
        }

        /// <summary>
        /// Runs the side steps that belong to some action types, then registers through the static
        /// overload with this run's reason, expectations, credit flag and session codes. It returns
        /// the identifier from that call.
        /// </summary>
        private Guid RegisterTrainingAction(int subjectUserId, int actionByUserId, BOTraining.HybridParticipation? hybridParticipation = null)
        {
            Guid? organisationUnitId = null;

            // Cancelling also removes the direct assignment and resets the overnight choice before
            // the action is stored.
            if (_actionType == ActionType.CANCEL)
            {
                BOUserItemAssignment.DeleteDirectAssignment(subjectUserId, _training.Id);
                // set overnight date null
                BOTraining.SaveOvernightOption(_training.Id, subjectUserId, null, null, BOTraining.OvernightOption.NotSpecified);
            }
            // RESET also removes the training from the user's favorites when it is one.
            if (_actionType == ActionType.RESET && BOLearnerFavorites.IsUserItemFavorite(subjectUserId, _training.Id))
            {
                BOLearnerFavorites.DeleteLearnerFavorite(subjectUserId, _training.Id);
            }

            if (_actionType == ActionType.BOOK || _actionType == ActionType.WAS_PRESENT)
            {
                // The indexer throws for users missing from BookingOus. A single-user action with
                // BOOK or WAS_PRESENT therefore needs that user's entry.
                organisationUnitId = BookingOus[subjectUserId];
            }

            return RegisterTrainingAction(subjectUserId, actionByUserId, _actionType, _training.Id, Reason, Expectations, NoCreditpoints, VirtualClassroomSessionCodes, organisationUnitId, hybridParticipation);
        }

        /// <summary>
        /// Registers a training action
        /// </summary>
        /// <returns>Identifier for relations to hotels, can be used to generate links for confirmation of invitation</returns>
        public static Guid RegisterTrainingAction(int subjectUserId, int actionByUserId, ActionType actionType, Guid training_id, string reason,
            string expectations, bool noCreditpoints, Dictionary<int, string> virtualClassroomSessionCodes,
            Guid? organisationUnitId, BOTraining.HybridParticipation? hybridParticipation = null, int? educationTime = null)
        {
            // The action name becomes the procedure's code key, e.g. WAS_PRESENT is sent as
            // 'WAS_PRESENT'.
            string actionCodeKey = actionType.ToString();

            // The stored procedure knows no TRAINING_CANCEL key, so a cancelled training is stored
            // as a cancellation per user.
            if (ActionType.TRAINING_CANCEL == actionType)
            {
                //TRAINING_CANCEL is registered with sp_RegisterTrainingAction as CANCEL
                actionCodeKey = ActionType.CANCEL.ToString();
            }

            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", subjectUserId));
            parameters.Add(new SqlParameter("@training_id", training_id));
            parameters.Add(new SqlParameter("@noCreditpoints", noCreditpoints ? 1 : 0));
            // The cast to object selects the value constructor. A null value sends no value, so
            // the procedure default applies.
            parameters.Add(new SqlParameter("@educationTime", (object)educationTime));
            parameters.Add(new SqlParameter("@actionBy_user_id", actionByUserId));
            parameters.Add(new SqlParameter("@actionCodeKey", actionCodeKey));
            // An empty reason or expectations text adds no parameter at all, so the procedure uses
            // its own defaults.
            if (!string.IsNullOrEmpty(reason))
            {
                parameters.Add(new SqlParameter("@reason", reason));
            }
            if (!string.IsNullOrEmpty(expectations))
            {
                parameters.Add(new SqlParameter("@expectations", expectations));
            }
            // A session code is sent only when the map has an entry for this user, which only
            // callers filling the map for BOOK provide.
            if (virtualClassroomSessionCodes != null && virtualClassroomSessionCodes.ContainsKey(subjectUserId))
            {
                parameters.Add(new SqlParameter("@viteroSessionCode", virtualClassroomSessionCodes[subjectUserId]));
            }
            parameters.Add(new SqlParameter("@createdReason_id", (int)CreatedReason.RegisteredTrainingAction));
            // Added for every action. The instance overload fills it only for BOOK and WAS_PRESENT
            // and passes null otherwise.
            parameters.Add(new SqlParameter("@organisationUnit_id", organisationUnitId));
            if (hybridParticipation != null)
            {
                parameters.Add(new SqlParameter("@hybridParticipation", hybridParticipation));
            }

            DataSet ds = null;
            try
            {
                ds = db.GetDataSetRows("sp_RegisterTrainingAction", parameters);
                if (ds != null && ds.Tables.Count > 0)
                {
                    // The procedure must return at least one row, otherwise Rows[0] throws.
                    // Guid.Empty is returned when no table comes back.
                    return (Guid)ds.Tables[0].Rows[0]["Identifier"];
                }
            }
            finally
            {
                if (ds != null)
                {
                    ds.Dispose();
                }
                db.CloseConnection();
                // Cached search results are cleared after every attempt, also when the call
                // throws, so lists show the new status.
                BOSearch.DeleteSearchResultsPhysical(null);
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Determines the current status of a user participating in a training
        /// </summary>
        /// <returns>Training status according to the action the user did last</returns>
        public static BOTraining.BookingStatus GetUserLastTrainingBookingStatus(Guid mandator_id, Guid training_id, int user_id)
        {
            // Dapper builds @mandator_id, @training_id and @user_id from the anonymous object's
            // property names, which match the SQL text.
            var parameters = new DynamicParameters(new
            {
                mandator_id,
                training_id,
                user_id
            });
            
            // The using block closes the connection on every path, including a failed query.
            using (SqlConnection con = new SqlConnection(Database.SqlConnString))
            {
                con.Open();
                string resultCodekey = con.QueryFirstOrDefault<string>(
                    "SELECT dbo.fn_GetTrainingStatusCodeForUser(@mandator_id, @training_id, @user_id)",
                    parameters, commandTimeout: Database.CommandTimeout);

                // Any code the status function returns that is not a BookingStatus name leaves
                // S70_FULL. TryParse writes its default value on failure, so the initial value is
                // overwritten.
                var returnValue = BOTraining.BookingStatus.S70_FULL;
                Enum.TryParse(resultCodekey, out returnValue);

                return returnValue;
            }
        }

        /// <summary>
        /// Searches the id used for building confirmation links
        /// </summary>
        /// <returns>Identifier for relations to hotels, can be used to generate links for confirmation of invitation; null if no data found</returns>
        public static Guid? GetInvitationIdentifier(Guid training_id, int user_id)
        {
            return GetActionIdentifier(training_id, user_id, ActionType.INVITE);
        }

        /// <summary>
        /// Searches the id used for building confirmation links
        /// </summary>
        /// <returns>Identifier for the action</returns>
        public static Guid? GetActionIdentifier(Guid training_id, int user_id, ActionType actionType)
        {
            // Looks up the identifier of the stored action of this type for the user and training.
            // The connection is closed in finally whether the lookup succeeds or throws.
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@training_id", training_id));
            parameters.Add(new SqlParameter("@actionCodeKey", actionType.ToString()));

            DataSet ds = null;
            try
            {
                ds = db.GetDataSetRows("sp_GetActionIdentifier", parameters);
                // Rows[0] throws when the table is empty. Only a null Identifier yields null.
                if (ds != null && ds.Tables.Count > 0 && !ds.Tables[0].Rows[0].IsNull("Identifier"))
                {
                    return (Guid)ds.Tables[0].Rows[0]["Identifier"];
                }
            }
            finally
            {
                if (ds != null)
                {
                    ds.Dispose();
                }
                db.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Example: columns email and user_id give 'email: x, user_id: 5, ', with a trailing
        /// separator. The text only goes into the warning log.
        /// </summary>
        private string GetDataRowContents(DataRow dataRow)
        {
            StringBuilder sb = new StringBuilder();
            foreach (DataColumn col in dataRow.Table.Columns)
            {
                sb.Append(col.ColumnName).Append(": ").Append(dataRow[col.ColumnName]).Append(", ");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads the address by id and builds HTML text: a title line, a street line, then country,
        /// postal code and town on one line. Example: title 'Lot A', street 'Road', number '5',
        /// country 'XX', postal code '12345', town 'Town' give 'Lot A&lt;br&gt;Road 5&lt;br&gt;XX
        /// 12345 Town'.
        /// </summary>
        public static string FillPlaceholderParkingAddress(Guid parkingAddress)
        {
            BOOrganisationUnits.Address address = new BOOrganisationUnits.Address();
            address.Id = parkingAddress;
            address.LoadDataFromDatabase();
            string title = address.Title;
            string street = address.StreetName;
            string streetNumber = address.StreetNumber;
            string country = address.Country;
            string postalCode = address.ZipCode;
            string city = address.Town;
            // The street line is written when either street or number is present. A lone number
            // therefore gives ' 5<br>'.
            string output = string.Format("{0}{1}{2}{3}{4}",
                (string.IsNullOrEmpty(title)) ? "" : title + "<br>",
                (string.IsNullOrEmpty(street) && string.IsNullOrEmpty(streetNumber)) ? "" : street + " " + streetNumber + "<br>",
                (string.IsNullOrEmpty(country)) ? "" : country + " ",
                (string.IsNullOrEmpty(postalCode)) ? "" : postalCode + " ",
                (string.IsNullOrEmpty(city)) ? "" : city
                );
            // Returns an empty string when the address has no data, even when some parts were
            // built.
            if (!address.IsEmpty)
            {
                return output;
            }

            return "";
        }

        /// <summary>
        /// Returns an empty string when no user id is given, when no overnight row exists, or when
        /// anything throws. A row with both dates gives the formatted date text; a row missing
        /// either date gives the 'none' text.
        /// </summary>
        public static string GetOvernightStay(Guid training_id, AppUser appuser, int? userId = null)
        {
            string line = string.Empty;
            try
            {
                if (userId != null)
                {
                    DataTable dtOvernight = BOHotels.GetOvernightDateForTrainingUser(training_id, userId);

                    if (dtOvernight.Rows.Count > 0)
                    {
                        // DBNull is not null, so the length test on the string form is what
                        // rejects empty dates.
                        if (dtOvernight.Rows[0]["overnightStartDate"] != null && dtOvernight.Rows[0]["overnightStartDate"].ToString().Length > 0 && dtOvernight.Rows[0]["overnightEndDate"] != null && dtOvernight.Rows[0]["overnightEndDate"].ToString().Length > 0)
                            line = string.Format(appuser.ResourceString("AdminTool.Hotels.Caption.OvernightDate"), appuser.GetDateTimeString(dtOvernight.Rows[0], "overnightStartDate"), appuser.GetDateTimeString(dtOvernight.Rows[0], "overnightEndDate"));
                        else
                            line = appuser.ResourceString("AdminTool.Hotels.Caption.OvernightDate.None");
                    }
                }
            }
            catch (Exception ex)
            {
                log.Warn("Caught exception when trying to set place holder {overnightstay}", ex);
            }

            return line;
        }

        /// <summary>
        /// With a training id the hotels come from the training event and the hotels list is not
        /// read. Without one each id in hotels is loaded. Every hotel counts for the separator,
        /// even without a parking address, so the text can start with '&lt;br&gt;&lt;br&gt;'.
        /// </summary>
        public static string GetHotelParkingLocations(Guid? training_id, Mandator mandator, List<Guid> hotels)
        {
            string parking = string.Empty;
            try
            {
                {
                    string mailParkingInfo = "";

                    int countHotels = 0;
                    // parking is assigned only after a loop finishes, so an exception returns an
                    // empty string even when some hotels were already handled.
                    if (training_id != null)
                    {
                        var trainingHotels = BOHotels.GetHotelsForTrainingEvent(training_id.Value);
                        foreach (DataRow drHotel in trainingHotels.Rows)
                        {
                            // Two line breaks separate the hotels' parking blocks.
                            if (countHotels > 0) mailParkingInfo += "<br><br>";
                            countHotels++;

                            // Strasse Hausnummer
                            if (!drHotel.IsNull("parkingAddress_id"))
                                mailParkingInfo += FillPlaceholderParkingAddress(CommonHelper.GetGuid(drHotel["parkingAddress_id"]));
                        }
                    }
                    else
                    {
                        foreach (Guid hotelID in hotels)
                        {
                            if (countHotels > 0) mailParkingInfo += "<br><br>";
                            countHotels++;

                            // Strasse Hausnummer
                            DataRow dtRHotel = BOHotels.GetHotel(hotelID);
                            if (!dtRHotel.IsNull("parkingAddress_id"))
                                mailParkingInfo += FillPlaceholderParkingAddress(CommonHelper.GetGuid(dtRHotel["parkingAddress_id"]));
                        }
                    }
                    parking = mailParkingInfo;                        
                }                    
            }
            catch (Exception e)
            {
                log.Warn("Caught exception when trying to set place holder {HotelParking}", e);
            }
            return parking;
        }

        /// <summary>
        /// Returns an empty string for a null or empty id, and when loading the address throws.
        /// </summary>
        public static string GetTrainingParkingLocations(Guid? locationParkingAddress)
        {
            string parking = string.Empty;
            try
            {
                if (locationParkingAddress != null && locationParkingAddress != Guid.Empty)
                {
                    parking = FillPlaceholderParkingAddress((Guid)locationParkingAddress);
                }
            }
            catch (Exception e)
            {
                log.Warn("Caught exception when trying to set place holder {trainingLocationParking}", e);
            }
            return parking;
        }

        /// <summary>
        /// Trims the users' expectations table to four columns with localized captions and orders
        /// them last name, first name, expectations. It converts each expectation text to HTML and
        /// sets the headline from the training's title and dates. user_id stays uncaptioned and
        /// ends up after the three ordered columns.
        /// </summary>
        public static DataTable CreateExpectationsList(AppUser appUser, Guid trainingId, DataRow trainingRow, out string headline)
        {
            DataTable dataTable = BOTraining.GetTrainingUsersExpectations(trainingId);

            // Walks backwards so RemoveAt does not shift columns still to be checked. Only
            // user_id, lastname, firstname and expectations are kept.
            for (int i = dataTable.Columns.Count - 1; i >= 0; i--)
            {
                switch (dataTable.Columns[i].ColumnName)
                {
                    case "user_id":
                        continue;
                    case "lastname":
                        dataTable.Columns[i].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Expectations.Caption.LastName");
                        continue;
                    case "firstname":
                        dataTable.Columns[i].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Expectations.Caption.FirstName");
                        continue;
                    case "expectations":
                        dataTable.Columns[i].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Expectations.Caption.Expectations");
                        continue;
                }
                dataTable.Columns.RemoveAt(i);
            }
            // The column indexer returns null for a missing name, so these calls need lastname,
            // firstname and expectations in the procedure's result.
            dataTable.Columns["lastname"].SetOrdinal(0);
            dataTable.Columns["firstname"].SetOrdinal(1);
            dataTable.Columns["expectations"].SetOrdinal(2);

            foreach (DataRow row in dataTable.Rows)
            {
                string newExpectationsText = HtmlStringTools.TextToHtml(row["expectations"].ToString());
                row["expectations"] = newExpectationsText;
            }

            // The training row is loaded only when the caller passes null.
            if (trainingRow == null)
                trainingRow = BOTraining.Select(appUser.MandantId, trainingId);

            headline = appUser.ResourceStringFormat("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Expectations.Title", trainingRow["titleForLearners"].ToString(), appUser.GetDateTimeString(trainingRow, "startDate"), appUser.GetDateTimeString(trainingRow, "endDate"));

            return dataTable;

        }
        /// <summary>
        /// Create a Dictionary with the needed datatables to print a overnight List.
        /// The Dictionary contains a datatable for the users and, if enabled, one for the trainers.
        /// </summary>
        public static Dictionary<string, DataTable> CreateOvernightList(AppUser appUser, Guid trainingId, DataRow trainingRow, DataTable dtUsers, out string headline, out string subHeadline)
        {
            // dtUsers is changed in place: rows are removed, statusCode is rewritten to localized
            // text, and columns are added, reordered, captioned and dropped. The same table object
            // is returned inside the dictionary.
            if (trainingRow == null)
                trainingRow = BOTraining.Select(appUser.MandantId, trainingId);

            // The headline uses the 'title' column, whereas the expectations list uses
            // 'titleForLearners'.
            headline = string.Format(appUser.ResourceString("AdminURLs.AdminTrainingEventEditNights.Title.Page"), trainingRow["title"].ToString(), appUser.GetDateTimeString(trainingRow, "startDate"), appUser.GetDateTimeString(trainingRow, "endDate"));
            subHeadline = appUser.ResourceString("AdminTool.AdminModuleEdit.Edit.Participants");

            String line = null;
            List<DataRow> deleteRows = new List<DataRow>();

            foreach (DataRow dataRow in dtUsers.Rows)
            {
                {
                    line = dataRow["statusCode"].ToString();
                    // Waiting and cancelled users are left off the overnight list. Removal happens
                    // after the loop, because the row collection cannot change while it is being
                    // enumerated.
                    if (BOTraining.ParseBookingStatus(line) == BOTraining.BookingStatus.S27_IS_WAITING || BOTraining.ParseBookingStatus(line) == BOTraining.BookingStatus.S60_CANCELLED)
                    {
                        deleteRows.Add(dataRow);
                    }
                    else
                    {
                        // Expired bookings of micro trainings are shown as bookable.
                        if (Convert.ToInt32(trainingRow["isMicroTraining"]) == 1 && BOTraining.ParseBookingStatus(line) == BOTraining.BookingStatus.S25_EXPIRED)
                        {
                            line = BOTraining.BookingStatus.S20_BOOKABLE.ToString();
                            dataRow["statusCode"] = line;
                        }
                        foreach (string name in Enum.GetNames(typeof(BOTraining.BookingStatus)))
                        {
                            // Replaces every status name in the code with its text. A name
                            // contained in another name would be replaced inside it.
                            line = line.Replace(name, appUser.ResourceString("AdminTool.Inhalt.Trainings.Status." + name));
                        }
                        dataRow["statusCode"] = line;
                    }

                }
            }
            foreach (var drow in deleteRows)
            {
                dtUsers.Rows.Remove(drow);
            }

            // DataColumnCollection.Add throws for a duplicate name, so dtUsers must arrive without
            // a 'dates' column. mandatorName, by contrast, is added only when missing.
            dtUsers.Columns.Add("dates", typeof(string));
            if (!dtUsers.Columns.Contains("mandatorName"))
            {
                dtUsers.Columns.Add("mandatorName", typeof(string));
            }
            foreach (DataRow dataRow in dtUsers.Rows)
            {
                {
                    // Night dates come from nightStartDate and nightEndDate, and the flag from
                    // nightRequired. These columns must exist in dtUsers.
                    DateTime? startDate = CommonHelper.GetDate(dataRow["nightStartDate"]);
                    DateTime? endDate = CommonHelper.GetDate(dataRow["nightEndDate"]);

                    // A missing nightRequired counts as required.
                    if (!CommonHelper.GetBool(dataRow["nightRequired"], true))
                    {
                        dataRow["dates"] = appUser.ResourceString("AdminTool.AdminTrainingEventEditNights.OvernightDisabled");
                    }
                    else if (startDate == null && endDate == null)
                    {
                        dataRow["dates"] = appUser.ResourceString("AdminTool.AdminTrainingEventEditNights.OvernightEmpty");
                    }
                    else
                    {
                        // With both dates the text reads '<start label> <date> <end label>
                        // <date>'. With only a start date it keeps a trailing space, and with only
                        // an end date the end part alone is appended to the empty field.
                        if (startDate != null)
                            dataRow["dates"] = string.Format("{0} {1} ", appUser.ResourceString("AdminTool.General.TimespanStart"), appUser.GetDateTimeString(startDate, false));

                        if (endDate != null)
                            dataRow["dates"] += string.Format("{0} {1}", appUser.ResourceString("AdminTool.General.TimespanEnd"), appUser.GetDateTimeString(endDate, false));
                    }
                    // mandator_id is read with Guid.Empty as the default argument before the
                    // mandator's name is looked up.
                    dataRow["mandatorName"] = BOMandator.MandantName(CommonHelper.GetGuid(dataRow["mandator_id"], Guid.Empty));
                }
            }


            // SetOrdinal needs all ten fixed columns, including companyAD, division, office and
            // hotelTitle, to be present in dtUsers.
            dtUsers.Columns["lastname"].SetOrdinal(0);
            dtUsers.Columns["firstname"].SetOrdinal(1);
            dtUsers.Columns["logon"].SetOrdinal(2);
            dtUsers.Columns["mandatorName"].SetOrdinal(3);
            dtUsers.Columns["companyAD"].SetOrdinal(4);
            dtUsers.Columns["division"].SetOrdinal(5);
            dtUsers.Columns["office"].SetOrdinal(6);
            dtUsers.Columns["statusCode"].SetOrdinal(7);
            dtUsers.Columns["dates"].SetOrdinal(8);
            dtUsers.Columns["hotelTitle"].SetOrdinal(9);

            //Insert custom columns
            for (int i = 1; i <= appUser.Mandator.UseNonDataColumnsOvernight; i++)
            {
                (dtUsers.Columns.Add($"customColumn{i}")).Caption = appUser.ResourceString($"AdminTrainingEvent.OvernightList.CustomColumn.Label.{i}");
            }
            dtUsers.Columns["lastname"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Lastname");
            dtUsers.Columns["firstname"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Firstname");
            dtUsers.Columns["logon"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Login");
            dtUsers.Columns["mandatorName"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Mandator");
            dtUsers.Columns["companyAD"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Company");
            dtUsers.Columns["division"].Caption = appUser.ResourceString("AdminTool.General.Caption.Division");
            dtUsers.Columns["office"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Office");
            dtUsers.Columns["statusCode"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Status");
            dtUsers.Columns["dates"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.HostNightDates");
            dtUsers.Columns["hotelTitle"].Caption = appUser.ResourceString("AdminTool.General.Lists.RecipientType.Hotel");


            // 'mandator' is in the keep list but is not added here, so it stays only if dtUsers
            // already has it.
            List<string> names = new List<string>()
            {
                "lastname",
                "firstname",
                "logon",
                "mandator",
                "mandatorName",
                "companyAD",
                "division",
                "office",
                "statusCode",
                "dates",
                "hotelTitle"
            };
            for (int i = 1; i <= appUser.Mandator.UseNonDataColumnsOvernight; i++)
            {
                names.Add($"customColumn{i}");
            }
            // Columns not named in the list, or removed by the mandator setting, are dropped here.
            for (int i = dtUsers.Columns.Count - 1; i >= 0; i--)
            {
                if (!names.Contains(dtUsers.Columns[i].ColumnName)
                    || appUser.Mandator.RemoveResultColumnsNightManagement.Contains(dtUsers.Columns[i].ColumnName))
                {
                    dtUsers.Columns.RemoveAt(i);
                    continue;
                }
            }

            Dictionary<string, DataTable> result = new Dictionary<string, DataTable>();
            // Tables are keyed by their localized labels, so the participants and trainers labels
            // must differ or Add throws.
            result.Add(appUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingsUserList.Participants.Label"), dtUsers);

            // Trainers get their own table only when the mandator shows them and at least one
            // trainer is found.
            if (appUser.Mandator.TrainingsShowTrainersInOvernightList)
            {
                DataTable trainers = BOTrainers.SelectForTraining(trainingId, null, null);

                if (trainers.Rows.Count > 0)
                {
                    trainers.Columns.Add("dates", typeof(string));
                    foreach (DataRow dataRow in trainers.Rows)
                    {
                        DateTime? startDate = CommonHelper.GetDate(dataRow["startDate"]);
                        DateTime? endDate = CommonHelper.GetDate(dataRow["endDate"]);

                        // Trainer dates use a formatted range, instead of the start and end labels
                        // used for participants.
                        if (!CommonHelper.GetBool(dataRow["required"], true))
                        {
                            dataRow["dates"] = appUser.ResourceString("AdminTool.AdminTrainingEventEditNights.OvernightDisabled");
                        }
                        else if (startDate == null && endDate == null)
                        {
                            dataRow["dates"] = appUser.ResourceString("AdminTool.AdminTrainingEventEditNights.OvernightEmpty");
                        }
                        else
                        {
                            dataRow["dates"] = DateRangeFormatter.FormatDateRange(startDate, endDate);
                        }
                    }

                    trainers.Columns["lastname"].SetOrdinal(0);
                    trainers.Columns["firstname"].SetOrdinal(1);
                    trainers.Columns["dates"].SetOrdinal(2);
                    trainers.Columns["lastname"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Lastname");
                    trainers.Columns["firstname"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.Firstname");
                    trainers.Columns["dates"].Caption = appUser.ResourceString("AdminTool.Inhalt.Trainings.UserList.Caption.HostNightDates");
                    // The trainer table is filtered by the same keep list and removal setting. Its
                    // custom columns are added after this filter, so unlike on the participant
                    // table the mandator's removal list does not apply to them.
                    for (int i = trainers.Columns.Count - 1; i >= 0; i--)
                    {
                        if (!names.Contains(trainers.Columns[i].ColumnName)
                            || appUser.Mandator.RemoveResultColumnsNightManagement.Contains(trainers.Columns[i].ColumnName))
                        {
                            trainers.Columns.RemoveAt(i);
                            continue;
                        }
                    }

                    //Insert custom columns
                    for (int i = 1; i <= appUser.Mandator.UseNonDataColumnsOvernight; i++)
                    {
                        (trainers.Columns.Add($"customColumn{i}")).Caption = appUser.ResourceString($"AdminTrainingEvent.OvernightList.CustomColumn.Label.{i}");
                    }


                    result.Add(appUser.ResourceString("AdminTool.General.Lists.Caption.Trainers"), trainers);
                }
            }

            return result;
        }

        /// <summary>
        /// Renders the print template for the training's agenda, turns it into a landscape PDF and
        /// returns the stored file id. It returns null when the training has no agenda entries,
        /// when its title has no protocol type, when the PDF component is unavailable, or when any
        /// step throws (the error is logged).
        /// </summary>
        private Guid? CreateAgendaAttachment(int userId, Guid trainingId, IPrintMapper mapper, string templateCodeName)
        {
            Guid? attachment = null;
            AppUser appUser = AppUser.Get(userId, false);

            try
            {
                var trainingModel = new TrainingEventModel();
                trainingModel.Id = trainingId;
                trainingModel.InitPageData(appUser);

                // Both gates must pass: agenda entries on the model and a protocol type on the
                // training title.
                if (trainingModel.HasAgendaEntries)
                {
                    if (CommonHelper.GetGuid(BOTraining.SelectTitle(CommonHelper.GetGuid(trainingModel.TrainingTitleID))["protocolType_id"], Guid.Empty) != Guid.Empty)
                    {

                        var tmpModel = mapper.Map(trainingModel);

                        string cleanFilename = BOPrintTemplates.RenderTemplate(appUser, templateCodeName, tmpModel);
                        AbcPdf abcpdf = new AbcPdf();
                        if (abcpdf.Available)

                        {
                            abcpdf.Landscape = true;
                            abcpdf.WriteHTML(cleanFilename);
                            // The file name takes the learner title when it is not empty,
                            // otherwise the plain title, plus the event's dates.
                            string attachementFileName = AttachmentFileName(appUser.ResourceString($"AdminTool.Inhalt.Trainings.Filename.{templateCodeName}"), string.IsNullOrEmpty(trainingModel.TitleForLearners) ? trainingModel.Title : trainingModel.TitleForLearners, trainingModel.StartDate, trainingModel.EndDate);
                            attachment = abcpdf.GetFileId(appUser, attachementFileName);
                        }
                        else
                        {
                            log.Warn("AbcPdf not available to generate training Agenda attachment.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Error("Error to generate training Agenda attachment.", e);
            }

            // Guid.Empty from the PDF store is treated the same as no attachment.
            return (attachment == null || attachment == Guid.Empty) ? null : attachment;
        }

        /// <summary>
        /// Joins name, title and formatted date range with underscores, cleans the result for use
        /// as a file name and adds '.pdf'. For example 'Agenda', 'Course' and a range text R give
        /// the cleaned form of 'Agenda_Course_R' followed by '.pdf'.
        /// </summary>
        public static string AttachmentFileName(string attachmentName, string eventTitle, DateTime? startDate, DateTime? endDate)
        {
            return CommonHelper.CleanFilenameString($"{attachmentName}_{eventTitle}_{DateRangeFormatter.FormatDateRange(startDate, endDate)}") + ".pdf";
        }

        /// <summary>
        /// Returns the user's unit whose parent unit has the most free seats, or null when no such
        /// parent has any seats left.
        /// </summary>
        private static Guid? GetOuWithMostSeatsAvailable(List<Guid> userOus, Dictionary<Guid, int> freeSeatsPerOu, Dictionary<Guid, Guid> parentOuWithSeatsPerOu)
        {
            // The first join pairs each unit's free-seat entry with its parent id. The second
            // looks up the parent's own free-seat entry, and the third keeps only the user's units
            // whose parent has seats. Example: user units U1 and U2 with parents P1 (3 free) and
            // P2 (5 free) pick U2.
            var ouWithParentSeats = from ou in freeSeatsPerOu
                                    join parentOu in parentOuWithSeatsPerOu on ou.Key equals parentOu.Key
                                    select new { ou, parentOu };

            var parentSeats = from ous in ouWithParentSeats
                              join parentOuWithSeat in freeSeatsPerOu on ous.parentOu.Value equals parentOuWithSeat.Key
                              select new { ous, parentOuWithSeat };

            var parentOuIdsWithSeats = from parentSeat in parentSeats
                                       join userOu in userOus on parentSeat.ous.ou.Key equals userOu
                                       where parentSeat.parentOuWithSeat.Value > 0
                                       select new { OuId = parentSeat.ous.ou.Key, FreeSeatCount = parentSeat.parentOuWithSeat.Value };
            // Units without a parent entry in both dictionaries drop out of the joins, so they are
            // never chosen.
            if (parentOuIdsWithSeats.Count() == 0)
                return null;

            // The ranking uses the parent's free seats, but the caller decrements the unit's own
            // entry.
            return parentOuIdsWithSeats.OrderByDescending(x => x.FreeSeatCount).FirstOrDefault().OuId;
        }

        /// <summary>
        /// Decides whether the users in dtUsersToBook fit into the training. Every path returns
        /// Result.Ok, and a shortage is reported only through the result's message. The per-unit
        /// check runs for multi-assignment events and exhausted multi-mandator events without
        /// global seats. Otherwise the plain comparison of requested users against free seats plus
        /// free waiting places decides.
        /// </summary>
        public static Result<List<BOUserItemBookings.ParticipantsLimitInfo>> CheckAvailableSeats(Guid mandator_id, Guid training_id, DataTable dtUsersToBook, bool useWaitList)
        {
            DataRow trainingRow = BOTraining.Select(mandator_id, training_id);
            Mandator currentMandator = BOMandator.GetMandator(mandator_id);

            // Released seats are those freed by overbooking or cancellations. overBookedUserCount
            // is the part of them already taken.
            int freeReleasedSeatCount = CommonHelper.GetInt(trainingRow["releasedSeatCount"], 0); // Overbooking Seats
            int overndatedReleasedSeatCount = CommonHelper.GetInt(trainingRow["overBookedUserCount"], 0);
            int releasedSeatsLeft = freeReleasedSeatCount - overndatedReleasedSeatCount;
            int maxWaitListCount = CommonHelper.GetInt(trainingRow["maxWaitList"], 0);
            // Without a waiting list no waiting places count. Example: maxWaitList 5 and
            // waitingCount 2 leave 3.
            int freeWaitListCount = useWaitList ? maxWaitListCount - CommonHelper.GetInt(trainingRow["waitingCount"], 0) : 0;

            // Free seats = seatCount - bookedUserCount + released seats not yet taken. Example: 20
            // - 18 + (3 - 1) = 4.
            int freeSeatCount = CommonHelper.GetInt(trainingRow["seatCount"], 0) - CommonHelper.GetInt(trainingRow["bookedUserCount"], 0) + releasedSeatsLeft;
            // GlobalSeats
            if (CommonHelper.GetInt(trainingRow["globalSeatCount"], 0) > 0)
            {
                // A positive globalSeatCount replaces the per-mandator count with a count across
                // all mandators.
                freeSeatCount = CommonHelper.GetInt(trainingRow["globalSeatCount"], 0) - CommonHelper.GetInt(trainingRow["bookedAllMandatorsUserCount"], 0) + releasedSeatsLeft;
            }

            // The per-unit check runs for multi-assignment events. It also runs for multi-mandator
            // setups once the plain count is used up, but only when no global seat count is set.
            // Otherwise it falls through to the simple total check.
            if (CommonHelper.GetBool(trainingRow["multiAssignment"], false) ||
                (currentMandator.TrainingsMultiMandator && freeSeatCount <= 0))
            {
                // A global seat count skips the per-unit logic and falls through to the simple
                // total check below.
                if (CommonHelper.GetInt(trainingRow["globalSeatCount"], 0) == 0)
                {
                    // Maps each user to all assigned units. Add throws if dtUsersToBook lists the
                    // same user twice.
                    Dictionary<int, List<Guid>> usersToBookOus = new Dictionary<int, List<Guid>>();
                    foreach (DataRow dataRow in dtUsersToBook.Rows)
                    {
                        var userId = CommonHelper.GetInt(dataRow["user_id"], 0);
                        var userOus = BOUsersOrganisations.GetUserAssignedOrgUnits(userId);
                        usersToBookOus.Add(userId, userOus);
                    }
                    Dictionary<Guid, int> freeSeatsPerOu = new Dictionary<Guid, int>();
                    Dictionary<Guid, Guid> parentOuWithSeatsPerOu = new Dictionary<Guid, Guid>();

                    // One row per organisation unit, with its seat count, booked count, title and
                    // the parent unit that holds seats.
                    var seatsPerOus = BOTraining.GetTrainingFreeSeatsPerOrgUnits(training_id, currentMandator.TrainingsMultiMandator);

                    // SingleOrDefault throws if more than one mandator-wide row (empty unit id
                    // with seats > 0) is returned. A null unit id maps to a new Guid, so it can
                    // never match Guid.Empty.
                    DataRow dataRowForCompleteMandator = seatsPerOus.AsEnumerable().SingleOrDefault(row => CommonHelper.GetGuid(row["organisationUnit_id"], Guid.NewGuid()) == Guid.Empty && CommonHelper.GetInt(row["seatCount"], 0) > 0);
                    int mandatorSeats = (dataRowForCompleteMandator != null) ? CommonHelper.GetInt(dataRowForCompleteMandator["seatCount"], 0) : 0;
                    foreach (DataRow dataRow in seatsPerOus.Rows)
                    {
                        Guid parentOuId = CommonHelper.GetGuid(dataRow["parentOuWithSeats_id"]);
                        // When a mandator-wide row with seats exists, every unit starts from that
                        // mandator seat count instead of its own seatCount. Each unit then
                        // subtracts its own bookedUserCount.
                        int freeOuSeats = (dataRowForCompleteMandator != null) ? mandatorSeats : CommonHelper.GetInt(dataRow["seatCount"], 0);
                        freeOuSeats -= CommonHelper.GetInt(dataRow["bookedUserCount"], 0);
                        // A unit booked beyond its seats borrows from its parent's remaining
                        // seats, then from the released seats. Example: unit -3 and parent 5 gives
                        // parent 2 and unit 0. Unit -3 and parent 1 gives unit -2, which then
                        // needs 2 released seats.
                        if (freeOuSeats < 0)
                        {
                            // The parent can only be found here if its row came earlier in
                            // seatsPerOus. Otherwise the parent has no entry yet and borrowing
                            // goes straight to released seats.
                            if (freeSeatsPerOu.ContainsKey(parentOuId) && freeSeatsPerOu[parentOuId] >= (freeOuSeats * -1))
                            {
                                freeSeatsPerOu[parentOuId] += freeOuSeats;
                                freeOuSeats = 0;
                            }
                            else
                            {
                                if (freeSeatsPerOu.ContainsKey(parentOuId)) 
                                {
                                    freeOuSeats += freeSeatsPerOu[parentOuId];
                                    freeSeatsPerOu[parentOuId] = 0;
                                }
                                // Seats from Overbooking or StornoPersons
                                if ((freeReleasedSeatCount) >= (freeOuSeats * -1))
                                {
                                    freeReleasedSeatCount += freeOuSeats;
                                    freeOuSeats = 0;
                                }
                                else
                                {
                                    // no free seats
                                    var message = currentMandator.ResourceStringFormat("AdminTool.Inhalt.Trainings.UserList.BOOK_TooManyParticipantsForOU", Math.Abs(freeReleasedSeatCount + freeOuSeats).ToString(), dataRow["orgUnitTitle"].ToString());
                                    // Result.Ok with a message reports the shortage. The caller
                                    // has to inspect the message, not Success, to know that
                                    // booking is refused.
                                    return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>
                                    {
                                        new BOUserItemBookings.ParticipantsLimitInfo
                                        {
                                            ItemId = training_id,
                                            ItemTitle = trainingRow["titleForLearners"].ToString(),
                                            RequestsCount = dtUsersToBook.Rows.Count,
                                            PlacesLeft = freeSeatCount + freeWaitListCount,
                                            PlacesLeftOnWaitlist = freeWaitListCount,
                                            WaitlistPossible = maxWaitListCount > 0
                                        }
                                    }, message);
                                }
                            }
                        }

                        // Dictionary.Add throws if seatsPerOus holds the same organisationUnit_id
                        // twice.
                        freeSeatsPerOu.Add(CommonHelper.GetGuid(dataRow["organisationUnit_id"]), freeOuSeats);
                        parentOuWithSeatsPerOu.Add(CommonHelper.GetGuid(dataRow["organisationUnit_id"]), parentOuId);
                    }

                    // With a waiting list the approval variant decides. It starts from the
                    // per-unit free seats and from the released seats left after the borrowing
                    // above.
                    if (useWaitList)
                    {
                        return CheckAvailableSeatsForApproval(training_id, currentMandator, freeSeatsPerOu, parentOuWithSeatsPerOu, dtUsersToBook, freeReleasedSeatCount, freeWaitListCount, maxWaitListCount, trainingRow["titleForLearners"].ToString(), CommonHelper.GetBool(trainingRow["seatsReservedOnMandator"], false));
                    }

                    // Each user takes one seat from the assigned unit whose parent has the most
                    // free seats, otherwise one released seat. The first user who gets neither
                    // stops the check.
                    foreach (int userId in usersToBookOus.Keys.ToList())
                    {
                        // Example, assuming U1's parent has free seats: U1 has 1 free seat and 2
                        // released seats remain. Three users of U1 take U1's seat and then both
                        // released seats, and a fourth user ends the check with a shortage
                        // message.
                        var ouWithMostSeats = GetOuWithMostSeatsAvailable(usersToBookOus[userId], freeSeatsPerOu, parentOuWithSeatsPerOu);
                        if (ouWithMostSeats != null && freeSeatsPerOu[ouWithMostSeats.Value] > 0)
                        {
                            freeSeatsPerOu[ouWithMostSeats.Value]--;
                            continue;
                        }
                        // Released seats act as a shared reserve once no assigned unit can give a
                        // seat.
                        if (freeReleasedSeatCount > 0)
                        {
                            freeReleasedSeatCount--;
                            continue;
                        }
                        
                        //no more free seats
                        return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>
                        {
                            new BOUserItemBookings.ParticipantsLimitInfo()
                            {
                                ItemId = training_id,
                                ItemTitle = trainingRow["titleForLearners"].ToString(),
                                RequestsCount = dtUsersToBook.Rows.Count,
                                PlacesLeft = freeSeatCount + freeWaitListCount,
                                PlacesLeftOnWaitlist = freeWaitListCount,
                                WaitlistPossible = maxWaitListCount > 0
                            }
                        }, currentMandator.ResourceStringFormat("AdminTool.Inhalt.Trainings.UserList.BOOK_TooManyParticipantsForOU", "", ""));
                    }
                    // Every user was placed, so the result carries no message.
                    return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>
                    {
                        new BOUserItemBookings.ParticipantsLimitInfo()
                        {
                            ItemId = training_id,
                            ItemTitle = trainingRow["titleForLearners"].ToString(),
                            RequestsCount = dtUsersToBook.Rows.Count,
                            PlacesLeft = freeSeatCount + freeWaitListCount,
                            PlacesLeftOnWaitlist = freeWaitListCount,
                            WaitlistPossible = maxWaitListCount > 0
                        }
                    });
                }
            }

            // Simple check: all requested users must fit into free seats plus free waiting places
            // together.
            if (dtUsersToBook.Rows.Count > (freeSeatCount + freeWaitListCount))
            {
                // The reported overflow ignores waiting places. Example: 7 users and 4 free seats
                // report 3.
                var message = currentMandator.ResourceStringFormat("AdminTool.Inhalt.Trainings.UserList.BOOK_TooManyParticipants", (dtUsersToBook.Rows.Count - freeSeatCount).ToString());
                // The shortage is reported in the message while Success stays true, the same as on
                // the per-unit path.
                return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>
                {
                    new BOUserItemBookings.ParticipantsLimitInfo
                    {
                        ItemId= training_id,
                        ItemTitle = trainingRow["titleForLearners"].ToString(),
                        RequestsCount = dtUsersToBook.Rows.Count,
                        PlacesLeft = freeSeatCount + freeWaitListCount,
                        PlacesLeftOnWaitlist = freeWaitListCount,
                        WaitlistPossible = maxWaitListCount > 0
                    }
                }, message);
            }

            // All requested users fit, so the result carries no message.
            return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>
            {
                new BOUserItemBookings.ParticipantsLimitInfo()
                {
                    ItemId = training_id,
                    ItemTitle = trainingRow["titleForLearners"].ToString(),
                    RequestsCount = dtUsersToBook.Rows.Count,
                    PlacesLeft = freeSeatCount + freeWaitListCount,
                    PlacesLeftOnWaitlist = freeWaitListCount,
                    WaitlistPossible = maxWaitListCount > 0
                }
            });
        }

        /// <summary>
        /// Waiting-list variant: each user takes a seat from the booking unit, or from the mandator
        /// when seats are reserved on it, then from the parent unit. Users who only fit on the
        /// waiting list are collected in the result.
        /// </summary>
        private static Result<List<BOUserItemBookings.ParticipantsLimitInfo>> CheckAvailableSeatsForApproval(Guid trainingId, Mandator mandator, Dictionary<Guid, int> freeSeatsPerOu, Dictionary<Guid, Guid> parentOuWithSeatsPerOu, DataTable dtUsersToBook, int freeReleasedSeatCount, int freeWaitListCount, int maxWaitListCount, string trainingEventTitle, bool seatsReservedOnMandator)
        {
            // Collects one line per waiting-list user. Only its emptiness is checked at the end,
            // and the returned Result does not carry the text.
            string message = string.Empty;
            List<BOUserItemBookings.ParticipantsLimitInfo> result = new List<BOUserItemBookings.ParticipantsLimitInfo>();
            // Users are checked in table order. Each takes one seat from its unit, otherwise from
            // the unit's parent, otherwise a released seat, otherwise a waiting place.
            foreach (DataRow dataRow in dtUsersToBook.Rows)
            {
                Guid ouId;
                if (seatsReservedOnMandator)
                {
                    // With seats reserved on the mandator, the user's mandator id is used as the
                    // key into freeSeatsPerOu instead of the booking unit.
                    ouId = CommonHelper.GetGuid(dataRow["mandator_id"]);
                }
                else
                {
                    ouId = CommonHelper.GetGuid(dataRow["bookingOrganisationUnit_id"]);
                }

                // A unit missing from freeSeatsPerOu stops the whole check. If the unit exists but
                // its parent has no entry, the check passes and the branch below neither counts
                // nor lists the user.
                if (!freeSeatsPerOu.ContainsKey(ouId) || (freeSeatsPerOu[ouId] + freeReleasedSeatCount + freeWaitListCount < 1
                     && freeSeatsPerOu.ContainsKey(parentOuWithSeatsPerOu[ouId])
                     && freeSeatsPerOu[parentOuWithSeatsPerOu[ouId]] + freeReleasedSeatCount + freeWaitListCount < 1))
                {
                    var orgUnitRow = BOOrganisationUnits.GetOrganisationUnit(mandator.Id, ouId);
                    return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>
                        {
                            new BOUserItemBookings.ParticipantsLimitInfo
                            {
                                ItemId= trainingId,
                                ItemTitle = trainingEventTitle,
                                RequestsCount = dtUsersToBook.Rows.Count,
                                PlacesLeft = freeReleasedSeatCount + freeWaitListCount,
                                PlacesLeftOnWaitlist = freeWaitListCount,
                                WaitlistPossible = maxWaitListCount > 0
                            }
                        }, mandator.ResourceStringFormat("AdminTool.Inhalt.Trainings.UserList.BOOK_TooManyParticipantsForOU", "", orgUnitRow != null ? orgUnitRow["title"].ToString() : mandator.Name));
                }
                // The indexer on parentOuWithSeatsPerOu throws if the unit has no parent entry.
                if (freeSeatsPerOu[ouId] < 1)
                {
                    if (freeSeatsPerOu.ContainsKey(parentOuWithSeatsPerOu[ouId]))
                    {
                        if (freeSeatsPerOu[parentOuWithSeatsPerOu[ouId]] < 1)
                        {
                            if (freeReleasedSeatCount >= 1)
                            {
                                freeReleasedSeatCount--;
                            }
                            else
                            {
                                // Reached only when unit, parent and released seats are used up.
                                // The user is recorded for the waiting list together with the
                                // waiting places left after taking one.
                                freeWaitListCount--;
                                result.Add(new BOUserItemBookings.ParticipantsLimitInfo
                                {
                                    ItemId = trainingId,
                                    ItemTitle = trainingEventTitle,
                                    PlacesLeft = freeSeatsPerOu[ouId],
                                    PlacesLeftOnWaitlist = freeWaitListCount,
                                    WaitlistPossible = maxWaitListCount > 0
                                });
                                message += $"{trainingEventTitle} {dataRow["lastname"]} {dataRow["firstname"]} {dataRow["logon"]}" + Environment.NewLine;
                            }
                        }
                        else
                        {
                            freeSeatsPerOu[parentOuWithSeatsPerOu[ouId]] -= 1;
                        }
                    }
                }
                else
                {
                    // A unit with its own free seats is used first and loses one seat, leaving the
                    // parent untouched.
                    freeSeatsPerOu[ouId] -= 1;
                }
            }
            // An empty list means every user got a regular seat. A filled list names the users who
            // go onto the waiting list.
            if (message != string.Empty)
            {
                return Result.Ok(result);
            }
            return Result.Ok(new List<BOUserItemBookings.ParticipantsLimitInfo>());
        }

        /// <summary>
        /// Sets the reservation status for the users on a training title through the stored
        /// procedure. A null list is sent as an empty list, and the method returns true only when
        /// Execute returns 0.
        /// </summary>
        public static bool TrainingTitleReservation(List<int> userIds, Guid trainingTitleId)
        {
            string sql = "sp_SetTrainingTitleUserReservationStatus";

            List<SqlParameter> parameters = new List<SqlParameter>
            {
                DbUtil.Param("@userIds", userIds ?? new List<int>()),
                new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId }
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                // The stored procedure's return value must be 0 for success.
                if (dbAccess.Execute(sql, parameters) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Removes the reservation status set by TrainingTitleReservation. It uses the same
        /// parameter shape and the same rule that only 0 means success.
        /// </summary>
        public static bool TrainingTitleCancelReservation(List<int> userIds, Guid trainingTitleId)
        {
            string sql = "sp_RemoveTrainingTitleUserReservationStatus";

            List<SqlParameter> parameters = new List<SqlParameter>
            {
                DbUtil.Param("@userIds", userIds ?? new List<int>()),
                new SqlParameter("@trainingTitleId", SqlDbType.UniqueIdentifier) { Value = trainingTitleId }
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                if (dbAccess.Execute(sql, parameters) != 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the ids as a dbo.typeGuidList table-valued parameter with one 'value' column and
        /// maps each returned row to ExpiredPeriodInfo. A SqlException is logged and turned into a
        /// failed Result with a generic message. Other exceptions propagate to the caller.
        /// </summary>
        public static Result<List<BOUserItemBookings.ExpiredPeriodInfo>> CheckExpirationPeriods(List<Guid> ids)
        {
            string sqlForTrainings = "sp_CheckTrainingsExpirationPeriods";

            using (var con = Database.CreateConnection())
            {
                con.Open();
                try
                {
                    // The stored procedure is called with the shared command timeout. An empty id
                    // list still runs the call and gives an empty list.
                    var results = con.Query<BOUserItemBookings.ExpiredPeriodInfo>(sqlForTrainings,
                        new { items = DbUtil.ConvertToDataTable(ids, "value").AsTableValuedParameter("dbo.typeGuidList") },
                        commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure);

                    return Result.Ok(results.ToList());
                }
                catch (SqlException exp)
                {
                    // The message names only the procedure. The exception details go to the log,
                    // not into the Result.
                    var error = $"SQL Exception occurred when executing '{sqlForTrainings}'";
                    log.Error(error, exp);
                    return Result.Fail<List<BOUserItemBookings.ExpiredPeriodInfo>>(error);
                }
            }
        }
    }
}
