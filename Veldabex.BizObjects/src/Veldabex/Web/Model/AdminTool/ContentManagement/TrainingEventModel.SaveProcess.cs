/*
 * After a training event is saved, these methods send notification mails about what changed. Start
 * is the entry point: it stores the acting user and the training in the static fields _user and
 * _currentTraining, which every sender reads, and then picks which mails to send. Each sender
 * builds a context object from the training and database rows. It wraps that context in a
 * MessagePlaceholderCombiner and hands both to a CoordinatedMailSender together with a template
 * code key. Calendar mails also attach an ICS alternate view that uses the PUBLISH method.
 * SendMailDateChanged is public and is not called from Start, so it relies on Start having set the
 * two fields first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail.PlaceholderFormatters;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Web.UI;
using Veldabex.BizObjects.Authorization;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    public partial class TrainingEventModel : ItemModel, ICloneable, IRelatedAuthorization, IAuthorized
    {
        public partial class SaveProcess
        {
            /// <summary>
            /// Tells the venue that the booked rooms now have new dates. The calendar part uses the
            /// PUBLISH method. Any failure is logged and swallowed, so one failed venue mail does
            /// not stop the other notices in Start.
            /// </summary>
            static void SendMailRoomDateChanged()
            {
                try
                {
                    // Template key used to look up the venue mail for changed room dates.
                    const string codeKey = "Training.ChangedRooms";
                    var roomsCSV = "";
                    // Builds a comma-separated list of room names. A room whose lookup row has an
                    // empty id is skipped, so for rooms A, B and an unknown C the result is "A,
                    // B".
                    foreach (var room_id in _currentTraining.Rooms)
                    {
                        var row = BOTrainingLocations.GetTrainingLocationRoom(room_id);
                        if (!String.IsNullOrEmpty(row["id"].ToString()))
                        {
                            // The separator goes in only before the second and later names, so the
                            // list never starts with a comma.
                            if (roomsCSV.Length > 0)
                            {
                                roomsCSV += ", ";
                            }

                            // Uses the learner-facing room title and falls back to the internal
                            // title when that column is DB null or empty.
                            roomsCSV += (row.IsNull("titleForLearners") || String.IsNullOrEmpty(row["titleForLearners"].ToString())) ? row["title"].ToString() : row["titleForLearners"].ToString();
                        }
                    }

                    // Reading Value requires a training location. When there is none, this throws
                    // InvalidOperationException, which the catch below logs, so no venue mail is
                    // sent.
                    var trainingLocationID = _currentTraining.TrainingLocationID.Value;
                    var rowTrainingLocation = BOTrainingLocations.GetTrainingLocation(trainingLocationID);

                    // The Location fallback works without an IsNull check, because a DBNull value
                    // gives an empty string from ToString.
                    var trainingContext = new TrainingActionContextData
                    {
                        Title = String.IsNullOrEmpty(_currentTraining.TitleForLearners) ? _currentTraining.Title : _currentTraining.TitleForLearners,
                        StartDate = _currentTraining.StartDate,
                        EndDate = _currentTraining.EndDate,
                        BufferBefore = _currentTraining.BufferBefore,
                        BufferAfter = _currentTraining.BufferAfter,
                        Location = String.IsNullOrEmpty(rowTrainingLocation["titleForLearners"].ToString()) ? rowTrainingLocation["title"].ToString() : rowTrainingLocation["titleForLearners"].ToString(),
                        ExternalLink = _currentTraining.ExternalLink,
                        ExternalLinkLabel = _currentTraining.ExternalLinkLabel,
                        IsWaitingListAutomaticallyAdvanced = _currentTraining.IsWaitingListAutomaticallyAdvanced
                    };

                    // Parking details for the training's hotels and for the location's parking
                    // address feed the mail placeholders. GetGuid converts the raw
                    // parkingAddress_id column.
                    var hotelParkList = BOTrainingAction.GetHotelParkingLocations(_currentTraining.Id, _user.Mandator, _currentTraining.Hotels);
                    var trainingParkList = BOTrainingAction.GetTrainingParkingLocations(CommonHelper.GetGuid(rowTrainingLocation["parkingAddress_id"]));

                    // The room list goes into the booking context. The logo and overnight stay
                    // stay empty in this mail.
                    var trainingContextData = new TrainingBookingContext(
                        trainingContext,
                        roomsCSV,
                        hotelParkList,
                        trainingParkList,
                        (Guid)_currentTraining.TrainingLocationID,
                        _user.Mandator.Id,
                        _user.UserId,
                        mandatorLogo: string.Empty,
                        overnightStay: string.Empty,
                        TrainingId: _currentTraining.Id,
                        OrganizerId: _currentTraining.OrganizerId);

                    // Combines the booking context with the booking mail factory and the acting
                    // user, so the template placeholders can be filled.
                    var contextPlaceholder = new MessagePlaceholderCombiner<ITrainingBookingContext>(trainingContextData,
                        new TrainingBookingMailFactory(),
                        new ActionExecutingUser());

                    string alternateViewMIME = null;
                    string alternateViewContents = null;

                    // Builds the calendar attachment from the location and the same context. Its
                    // MIME type and body are sent as the mail's alternate view.
                    var icsNotification = BOTrainingLocations.CreateICSNotificationStrings(_user, AppointmentMailsICS.Method.PUBLISH, _currentTraining.TrainingLocationID.Value, trainingContextData);
                    alternateViewMIME = icsNotification.AlternateViewMIME;
                    alternateViewContents = icsNotification.AlternateViewContents;

                    var coordinatedMailSender = new CoordinatedMailSender(
                            codeKey,
                            trainingContextData,
                            contextPlaceholder);

                        // Only LanguageId is set on the recipient, so the template is rendered in
                        // the acting user's language.
                        var recipient = new MailRecipient
                        {
                            LanguageId = _user.LanguageId,
                        };
                        coordinatedMailSender.SendEmail(
                            recipient: recipient,
                            alternateViewMIME: alternateViewMIME,
                            alternateViewContents: alternateViewContents);
                }
                catch (Exception ex)
                {
                    // Logged and not rethrown, so Start goes on to the media and trainer mails.
                    log.Error(ex);
                }
            }

            /// <summary>
            /// Sends one change notice with the template codekey. When recipient is null, the
            /// recipient data is loaded for userId, or for the acting user when userId is null.
            /// With ics true, the ICS attendee address is read from AffectedUserDetails, which is
            /// filled only when userId has a value. So ics needs a userId.
            /// </summary>
            private static void SendChangeMail(
                int? userId, 
                string codekey, 
                MailRecipient recipient = null, 
                bool ics = false)
            {
                //Training data
                var title = String.IsNullOrEmpty(_currentTraining.TitleForLearners) ? _currentTraining.Title : _currentTraining.TitleForLearners;
                // Both casts require StartDate and EndDate to be set. A null value throws here,
                // and this method has no catch, so the exception reaches the caller.
                var startDate = (DateTime)_currentTraining.StartDate;
                var endDate = (DateTime)_currentTraining.EndDate;

                // Example: the trainer notice passes userId null, so the mail data of the acting
                // user is loaded here.
                if (recipient == null)
                    recipient = BOTraining.GetTrainingMailRecipientData(
                        _user.Mandator,
                        trainingId: (Guid)_currentTraining.Id,
                        userId: userId.HasValue ? userId.Value : _user.UserId).Value;

                // The localization follows the recipient's language, so all dates below use that
                // recipient's date format.
                var localization = new Localization(recipient.LanguageId, _user.Mandator.ResourceString);
                // With a null end date, FormatDateRange formats a single date-time. Example: start
                // and end become two separate strings.
                var formattedStartDate = DateRangeFormatter.FormatDateRange(startDate, null, localization.ShortDateTimeFormat);
                var formattedEndDate = DateRangeFormatter.FormatDateRange(endDate, null, localization.ShortDateTimeFormat);
                // The date-only, time-range and date-range values start empty. If formatting fails
                // below, these placeholders stay blank and the mail is still sent.
                var formattedStartDateOnly = string.Empty;
                var formattedEndDateOnly = string.Empty;
                var formattedStartEndTime = string.Empty;
                var formattedDateRange = string.Empty;
                try
                {
                    formattedStartDateOnly = DateRangeFormatter.FormatDateRange(startDate, null, localization.ShortDateOnlyFormat);
                    formattedEndDateOnly = DateRangeFormatter.FormatDateRange(endDate, null, localization.ShortDateOnlyFormat);
                    // The time range comes from the mandator's DateRangePlaceholderFormatter,
                    // using the recipient's language and both dates.
                    formattedStartEndTime = PlaceholderFormatterFactory.GetPlaceholderFormatter(MailPlaceholderFormatterTypes.DateRangePlaceholderFormatter,
                        new ResourceStringFormat(_user.Mandator.ResourceStringFormat)).FormatPlaceholderValue(recipient.LanguageId, startDate, endDate);
                    // This range uses the full date-time format for both the start and the end.
                    formattedDateRange = DateRangeFormatter.FormatDateRange(startDate, endDate, new Localization(recipient.LanguageId, _user.Mandator.ResourceString).ShortDateTimeFormat);
                }
                catch (Exception ex)
                {
                    // Logged only as a warning. The mail continues with whichever values were
                    // formatted before the failure.
                    log.Warn("Caught exception when trying to set place holder {startDateOnly}, {endDateOnly} or {dateRangeFormatted}", ex);
                }
                // Loads the training row fresh from the database together with the current
                // workflow. It provides placeholder data and the ICS organizer address.
                var training = new BOTrainingAction.Training(
                    BOTraining.Select(_user.Mandator.Id, (Guid)_currentTraining.Id),
                    _currentTraining.CurrentWorkflow);

                // The same training id is passed as both TrainingID and TrainingId. The author is
                // the mandator's system user, not the acting user.
                var contextData = new TrainingNotificationContext(
                        title,
                        formattedStartDate,
                        formattedEndDate,
                        formattedStartDateOnly,
                        formattedEndDateOnly,
                        formattedStartEndTime,
                        mandatorLogo: string.Empty,
                        TrainingID: (Guid)_currentTraining.Id,
                        MandatorID: _user.MandantId,
                        AuthorUserID: _user.Mandator.SystemUser.UserId,
                        TrainingModelVersionNumber: null,
                        TrainingId: (Guid)_currentTraining.Id,
                        OrganizerId: _currentTraining.OrganizerId,
                        variableTraining: training,
                        dateRangeFormatted: formattedDateRange);

                // Affected-user details are filled only for an explicit user, so the trainer
                // notice with a null userId carries none.
                if (userId.HasValue)
                {
                    var userRow = BOUser.SelectByID(userId.Value);
                    // If the user row has no language, the acting user's language is used. Gender
                    // becomes NONE when the column is DB null or cannot be read as a number.
                    contextData.AffectedUserDetails = new Core.DTO.UserBasicDetails
                    {
                        BusinessEmail = userRow["email"].ToString(),
                        UserId = userId,
                        LanguageId = CommonHelper.GetInt(userRow["Language_ID"], _user.LanguageId),
                        FirstName = userRow["firstname"].ToString(),
                        LastName = userRow["lastname"].ToString(),
                        Logon = userRow["descUserCn"].ToString(),
                        Gender = (userRow["gender"] == DBNull.Value) ? Core.Enums.Gender.NONE : (Core.Enums.Gender)CommonHelper.GetInt(userRow["gender"].ToString(), (int)Core.Enums.Gender.NONE)
                    };
                }

                // Uses the notification mail factory, so the placeholders come from the
                // notification context.
                var contextPlaceholder = new MessagePlaceholderCombiner<ITrainingNotificationContext>(contextData,
                    new TrainingNotificationMailFactory(),
                    new ActionExecutingUser());

                var coordinatedMailSender = new CoordinatedMailSender(
                    codekey,
                    contextData,
                    contextPlaceholder);

                // Both stay null when ics is false, so SendEmail sends the mail without a calendar
                // view.
                string alternateViewMIME = null;
                string alternateViewContents = null;

                if (ics)
                {
                    var method = AppointmentMailsICS.Method.PUBLISH;
                    // Gives "text/calendar; method=PUBLISH".
                    alternateViewMIME = String.Format("text/calendar; method={0}", method.ToString());
                    // The attendee is the affected user's business email and the organizer is the
                    // training's ICS sender address. The reminder lead time comes from the
                    // mandator setting.
                    alternateViewContents = AppointmentMailsICS.BuildICSItemFromTraining(
                        (Guid)_currentTraining.Id,
                        (DateTime)_currentTraining.StartDate,
                        _currentTraining.EndDate,
                        _currentTraining.Title,
                        _currentTraining.TitleForLearners,
                        _currentTraining.Location,
                        _currentTraining.Description,
                        _currentTraining.ExternalLink,
                        _currentTraining.IsMsTeams,
                        method,
                        contextData.AffectedUserDetails.BusinessEmail,
                        contextData.Training.GetICSOrganizerSenderMail(_user.Mandator).Address,
                        contextData.Training.ExternalLink,
                        _user.Mandator.TrainingNotificationsEmailICSReminderHoursBeforeStart,
                        _currentTraining.IsHybrid);
                }

                // userId is passed through as well, so the sender receives the user id next to the
                // recipient.
                coordinatedMailSender.SendEmail(recipient: recipient, userId: userId, alternateViewMIME: alternateViewMIME, alternateViewContents: alternateViewContents);
            }

            /// <summary>
            /// Tells active participants, the trainer and waitlisted users that the dates of a
            /// training changed. Each group gets its own template.
            /// </summary>
            public static void SendMailDateChanged()
            {
                // Only published trainings that are not closed and have been saved, and so have an
                // id, send anything.
                if (!_currentTraining.IsPublished || _currentTraining.IsClosed || !_currentTraining.Id.HasValue)
                return;

                // For a multi-mandator setup, the null mandator filter loads active participants
                // from every mandator. Otherwise only the acting user's mandator is searched.
                var mandatorIdForTrainingAdmin = _user.Mandator.TrainingsMultiMandator ? (Guid?)null : _user.MandantId;
                var usersForTrainingAdmin  = BOTraining.GetUsersForTrainingActive(mandatorIdForTrainingAdmin, (Guid)_currentTraining.Id);

                // The waitlist is loaded once. It is used first to skip users in the participant
                // loop and then for the waitlist mails.
                List<TrainingUsersOnWaitList> USERSONWAITLIST = BOTraining.GetUsersOnWaitlist((Guid)_currentTraining.Id).Value;
                // send training notification to users on training
                foreach (DataRow row in usersForTrainingAdmin.Rows)
                {
                    // The cast requires a non-null int user_id column. Each participant then gets
                    // two mails: a plain one and one with an ICS calendar part.
                    var userId = (int)row["user_id"];
                    // A user who is both active and waitlisted gets only the waitlist mail.
                    // Example: user 42 in both lists receives just the Waitlist template.
                    if (USERSONWAITLIST.Any(x => x.UserId == userId))
                        continue;
                    //Mail ohne ICS
                    SendChangeMail(userId, "AdminTool.Inhalt.Trainings.UserList.UPDATE");

                    //Mail mit ICS Format
                    SendChangeMail(userId, "AdminTool.Inhalt.Trainings.UserList.UPDATE.ICS", null, true);
                }

                // send training changed mail to trainer
                SendChangeMail(null, "AdminTool.Inhalt.Trainings.UserList.UPDATE.Trainer");

                // send training changed mail to users who are on the waitlist
                foreach (var waitListUser in USERSONWAITLIST)
                {
                    // Waitlisted users get no ICS part, because ics keeps its false default.
                    SendChangeMail(waitListUser.UserId, "AdminTool.Inhalt.Trainings.UserList.UPDATE.Waitlist");
                }
            }

            /// <summary>
            /// Sends the venue a media request for the given location. With sendEmptyList true, the
            /// list holds only "- ", which is used to withdraw the media from a location the
            /// training left.
            /// </summary>
            private static void SendMailMediaRequest(Guid? locationId, bool sendEmptyList = false)
            {
                try
                {
                    // Nothing is sent when neither the training nor the caller gives a location.
                    if (_currentTraining.TrainingLocationID == null && locationId == null)
                    {
                        return;
                    }

                    const string codeKey = "Training.MediaRequest";
                    // The list begins with "- ". A length above 2 means at least one entry has
                    // already been added, so later entries start with a line break. Example:
                    // counts 2 and 1 give "- 2x A<br />- 1x B".
                    var mediaCSV = "- ";
                    if (!sendEmptyList)
                    {
                        foreach (var entry in _currentTraining.Media)
                        {
                            // Media keys are media ids and values are quantities. Ids whose lookup
                            // row has an empty id are left out.
                            var row = BOTrainingLocations.GetTrainingLocationMedia(entry.Key);
                            if (!String.IsNullOrEmpty(row["id"].ToString()))
                            {
                                if (mediaCSV.Length > 2)
                                {
                                    mediaCSV += "<br />- ";
                                }

                                mediaCSV += entry.Value.ToString() + "x " + row["title"];
                            }
                        }
                    }

                    // The location row is read for the locationId argument, not for the training's
                    // current location. So an old location can be addressed after a location
                    // change.
                    var row_location = BOTrainingLocations.GetTrainingLocation((Guid)locationId);
                    var trainingParkList = BOTrainingAction.GetTrainingParkingLocations(CommonHelper.GetGuid(row_location["parkingAddress_id"]));

                    // Value requires StartDate and EndDate to be set. Otherwise the catch below
                    // logs the failure and no request is sent.
                    var trainingContext = new TrainingActionContextData
                    {
                        Title = String.IsNullOrEmpty(_currentTraining.TitleForLearners) ? _currentTraining.Title : _currentTraining.TitleForLearners,
                        StartDate = _currentTraining.StartDate.Value,
                        EndDate = _currentTraining.EndDate.Value,
                        BufferBefore = _currentTraining.BufferBefore,
                        BufferAfter = _currentTraining.BufferAfter,
                        Location = String.IsNullOrEmpty(row_location["titleForLearners"].ToString()) ? row_location["title"].ToString() : row_location["titleForLearners"].ToString(),
                        ExternalLink = _currentTraining.ExternalLink,
                        ExternalLinkLabel = _currentTraining.ExternalLinkLabel,
                        IsWaitingListAutomaticallyAdvanced = _currentTraining.IsWaitingListAutomaticallyAdvanced
                    };

                    var hotelParkList = BOTrainingAction.GetHotelParkingLocations(_currentTraining.Id, _user.Mandator, _currentTraining.Hotels);
                    // The overnight stay is loaded for this mail, while the room date mail leaves
                    // it empty.
                    var overnightstay = BOTrainingAction.GetOvernightStay(_currentTraining.Id.Value, _user);

                    // No room list is included. The media list and the overnight stay go into the
                    // remaining positional arguments.
                    var trainingContextData = new TrainingBookingContext(
                        trainingContext,
                        roomsCSV: string.Empty,
                        hotelParkingLocationList: hotelParkList,
                        trainingParkingLocationList: trainingParkList,
                        trainingLocationID: (Guid)locationId,
                        _user.Mandator.Id,
                        _user.UserId,
                        mediaCSV,
                        overnightstay,
                        TrainingId: _currentTraining.Id,
                        OrganizerId: _currentTraining.OrganizerId);

                    var contextPlaceholder = new MessagePlaceholderCombiner<ITrainingBookingContext>(trainingContextData,
                        new TrainingBookingMailFactory(),
                        new ActionExecutingUser());

                    var coordinatedMailSender = new CoordinatedMailSender(
                            codeKey,
                            trainingContextData,
                            contextPlaceholder);

                    // Rendered in the acting user's language, the same as the room date mail.
                    var recipient = new MailRecipient
                    {
                        LanguageId = _user.LanguageId,
                    };
                    // No calendar view is attached to a media request.
                    coordinatedMailSender.SendEmail(recipient);
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                }
            }

            /// <summary>
            /// Sends the calendar invite to a newly added trainer. MS Teams and hybrid trainings
            /// use the MsTeams template key.
            /// </summary>
            private static void SendICSMailToTrainer(int? internalTrainerId, TrainingModelContext trainingModelContext)
            {
                // Process.Trainings.Main.Trainer.Command.ADD.ICS.PUBLISH
                // Process.Trainings.MsTeams.Main.Trainer.Command.ADD.ICS.PUBLISH
                var codeKey = (_currentTraining.IsMsTeams || _currentTraining.IsHybrid) ? "Process.Trainings.MsTeams.Main.Trainer.Command.ADD.ICS.PUBLISH" : "Process.Trainings.Main.Trainer.Command.ADD.ICS.PUBLISH";

                // PUBLISH is used for the method, and the same value is written into the MIME type
                // parameter.
                var method = AppointmentMailsICS.Method.PUBLISH;
                var mime = String.Format("text/calendar; method={0}", method.ToString());
                // The attendee is the trainer's business email and the organizer comes from the
                // training model. The link is the context's VirtualSessionLink, which is empty
                // when the trainer has no session code.
                var icsContent = AppointmentMailsICS.BuildICSItemFromTraining(
                    (Guid)_currentTraining.Id,
                    (DateTime)_currentTraining.StartDate,
                    _currentTraining.EndDate,
                    _currentTraining.Title,
                    _currentTraining.TitleForLearners,
                    _currentTraining.Location,
                    _currentTraining.Description,
                    _currentTraining.ExternalLink,
                    _currentTraining.IsMsTeams,
                    method,
                    trainingModelContext.AffectedUserDetails.BusinessEmail,
                    trainingModelContext.TrainingModel.GetICSOrganizerSenderMail(_user.Mandator).Address,
                    trainingModelContext.VirtualSessionLink,
                    _user.Mandator.TrainingNotificationsEmailICSReminderHoursBeforeStart,
                    _currentTraining.IsHybrid);

                // Trainer placeholders are filled through
                // TrainerNotificationPlaceholderInitialiser, created with true, from the same
                // context the plain mail uses.
                var contextPlaceholder = new MessagePlaceholderCombiner<ITrainerNotificationContext>(trainingModelContext,
                    new TrainerNotificationPlaceholderInitialiser(true),
                    new ActionExecutingUser());

                var coordinatedMailSender = new CoordinatedMailSender(
                    codeKey,
                    trainingModelContext,
                    contextPlaceholder,
                    trainingID: _currentTraining.Id);

                // Logs the trainer details as JSON before sending, including the name and email.
                log.InfoFormat("About to send ICS training mail for affected user {0}", JsonConvert.SerializeObject(trainingModelContext.AffectedUserDetails));

                // The recipient is built from the trainer details. internalTrainerId is null for a
                // trainer without a user account.
                coordinatedMailSender.SendEmail(
                    new MailRecipient(trainingModelContext.AffectedUserDetails),
                    userId: internalTrainerId,
                    alternateViewMIME: mime,
                    alternateViewContents: icsContent);
            }

            /// <summary>
            /// Sends the trainer the plain notice without a calendar part. It uses the same code
            /// key rule as the ICS mail, with a template key of its own.
            /// </summary>
            private static void SendLinkMailToTrainer(int? internalTrainerId, AppUser appUser, TrainingModelContext trainingModelContext)
            {
                // AdminTool.Trainings.Main.Trainer.Command.ADD
                // AdminTool.Trainings.MsTeams.Main.Trainer.Command.ADD
                var codeKey = (_currentTraining.IsMsTeams || _currentTraining.IsHybrid) ? "AdminTool.Trainings.MsTeams.Main.Trainer.Command.ADD" : "AdminTool.Trainings.Main.Trainer.Command.ADD";

                var contextPlaceholder = new MessagePlaceholderCombiner<ITrainerNotificationContext>(trainingModelContext,
                    new TrainerNotificationPlaceholderInitialiser(true),
                    new ActionExecutingUser());

                // The training id here comes from the context. When called from
                // SendMailToVirtualOrMsTeamsTrainer, it is the same id as _currentTraining.Id.
                var coordinatedMailSender = new CoordinatedMailSender(
                    codeKey,
                    trainingModelContext,
                    contextPlaceholder,
                    trainingID: trainingModelContext.TrainingId);

                coordinatedMailSender.SendEmail(
                    new MailRecipient(trainingModelContext.AffectedUserDetails),
                    userId: internalTrainerId);
            }

            /// <summary>
            /// Builds one trainer context and sends the trainer first the plain mail and then the
            /// ICS mail. Start calls this for every new trainer, whether or not the training is
            /// virtual or on MS Teams.
            /// </summary>
            private static void SendMailToVirtualOrMsTeamsTrainer(Guid trainer_id, AppUser appUser, string externalLink)
            {
                // If no trainer or user row is found, the error is logged and no trainer mail is
                // sent.
                var trainerRow = BOTrainers.GetTrainerOrUser(trainer_id);
                if (trainerRow == null)
                {
                    log.ErrorFormat(string.Format("Failed to find details for trainer {0}, not possible to send trainer mails.", trainer_id));
                    return;
                }

                // External trainers without a user account get a null user id. It goes on as
                // internalTrainerID and as userId for SendEmail.
                var trainerUserID = !trainerRow.IsNull("user_id") ? CommonHelper.GetInt(trainerRow["user_id"]) : (int?)null;
                string virtualSessionLink = string.Empty;
                string vituralSessionLinkLabelized = string.Empty;

                // If the trainer has no language, the mandator's default language is used. Gender
                // is parsed as an enum and falls back to NONE.
                var trainerUserDetails = new Core.DTO.UserBasicDetails
                {
                    UserId = trainerUserID,
                    FirstName = trainerRow["firstName"].ToString(),
                    LastName = trainerRow["lastName"].ToString(),
                    LanguageId = CommonHelper.GetInt(trainerRow["language_id"], appUser.Mandator.DefaultLanguageId),
                    Gender = CommonHelper.ParseEnum<Core.Enums.Gender>(trainerRow["gender"], Core.Enums.Gender.NONE, true),
                    BusinessEmail = trainerRow["email"].ToString()
                };

                // A join link is built only for virtual trainings where this trainer has a session
                // code. Otherwise the link stays empty.
                if (_currentTraining.TrainersVirtualSessionCodes.ContainsKey(trainer_id) && _currentTraining.IsVirtual)
                {
                    virtualSessionLink = VirtualClassRoomAPIFactory.CreateAPI(appUser.Mandator, appUser).BuildJoinURL(_currentTraining.TrainersVirtualSessionCodes[trainer_id]);
                    // The link is wrapped in an HTML anchor whose label comes from a resource in
                    // the trainer's language. This anchor is the value stored in the context.
                    vituralSessionLinkLabelized = "<a href=\"" + virtualSessionLink + "\">" + _user.Mandator.ResourceString(trainerUserDetails.LanguageId, "MailTemplate.AdminTool.Label.virtualSessionLink") + "</a>";
                }
                // Reloads the training and overwrites its ExternalLink with the given link. When
                // called from Start, that is the saved training's ExternalLink.
                var training = new BOTrainingAction.Training(BOTraining.Select(_user.Mandator.Id, (Guid)_currentTraining.Id), _currentTraining.CurrentWorkflow);
                training.ExternalLink = externalLink;

                // Fields that belong to a user booking, such as the booking id, date and comment,
                // are empty or null, because no booking is involved.
                var trainingModelContext = new TrainingModelContext(
                    training: training,
                    trainingID: training.Id,
                    mandatorId: _user.Mandator.Id,
                    authorUserID: _user.UserId,
                    configType: BOTrainingAction.ActionType.TRAINING,
                    internalTrainerID: trainerUserID,
                    userBookingID: null,
                    formattedBookingDate: string.Empty,
                    bookingComment: string.Empty,
                    modelVersionNumber: trainerUserID,
                    ContactMailAddresses: null,
                    ExternalContactMailAddress: null,
                    filterValue: null,
                    selected_models: null,
                    state: null,
                    TrainingId: training.Id,
                    OrganizerId: training.OrganizerId,
                    mandStarterHome: BOLinks.GetLinkBaseUrl(_user.Mandator, string.Empty, (string)null),
                    virtualSessionLink: vituralSessionLinkLabelized);

                // Set after construction. Both senders read it to get the recipient and the ICS
                // attendee.
                trainingModelContext.AffectedUserDetails = trainerUserDetails;

                //Email ohne ICS
                SendLinkMailToTrainer(trainerUserID, appUser, trainingModelContext);

                //Email mit ICS
                SendICSMailToTrainer(trainerUserID, trainingModelContext);

            }

            /// <summary>
            /// Returns true when GetMediaForItem returns any row for the current training's id.
            /// Start uses it to decide whether the old location gets an empty media request.
            /// </summary>
            private static bool HasLocationMedia(Guid location_id)
            {
                // A null table or a table with no rows counts as no media.
                DataTable tbl = BOTrainingLocations.GetMediaForItem((Guid)_currentTraining.Id);
                if (tbl != null && tbl.Rows.Count > 0)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Entry point after a save. It stores the user and the training in thread-static fields that
            /// every sender below reads, so these two assignments must come before any send.
            /// Nothing is sent when sendMails is false. The lists must not be null, because their
            /// Count is read without a check.
            /// </summary>
            public static void Start(TrainingEventModel training, AppUser user, bool sendMails, List<Guid> newRooms, List<Guid> canceledRooms, List<Guid> newTrainers, Guid? oldLocationId, bool hasDifferentMedia, bool hasChangedTrainingDate)
            {
                _user = user;
                _currentTraining = training;

                if (sendMails)
                {
                    // Newly added rooms get a booking mail at the venue.
                    if (newRooms.Count > 0)
                    {
                        SendMailRoomBookings(newRooms);
                    }
                    if (canceledRooms.Count > 0)
                    {
                        // Cancellations go to the old location when one was given. Otherwise they
                        // go to the current location. Example: when rooms are dropped while moving
                        // from L1, L1 is told.
                        if (oldLocationId != null)
                        {
                            SendMailRoomsCanceled(canceledRooms, oldLocationId);
                        }
                        else
                        {
                            SendMailRoomsCanceled(canceledRooms, _currentTraining.TrainingLocationID);
                        }
                    }
                    // After a date change, the room date mail is sent if rooms are booked. The
                    // media request is sent again if there is media or if the media changed. The
                    // location-change branch below does not run in this case.
                    if (hasChangedTrainingDate)
                    {
                        if (_currentTraining.Rooms.Count > 0)
                        {
                            SendMailRoomDateChanged();
                        }
                        if (_currentTraining.Media.Count > 0 || hasDifferentMedia)
                        {
                            SendMailMediaRequest(_currentTraining.TrainingLocationID);
                        }
                    }
                    else
                    {
                        // Marks that the location-change branch already handled media, so the
                        // check after it does not send a second request.
                        var HAS_MEDIA_REQ_BEEN_SENT = false;
                        //send empty med request for removed location
                        //or else if changed training location with different mediarequest to new location
                        if (oldLocationId != null && (_currentTraining.TrainingLocationID == null || oldLocationId != (Guid)_currentTraining.TrainingLocationID))
                        {
                            // The training lost or changed its location. The old location gets an
                            // empty list if media rows exist, and the new one gets the current
                            // list. Example: L1 to L2 with one item gives an empty request for L1
                            // and a one-line request for L2.
                            HAS_MEDIA_REQ_BEEN_SENT = true;
                            if (HasLocationMedia((Guid)oldLocationId))
                            {
                                SendMailMediaRequest(oldLocationId, true);
                            }
                            if (_currentTraining.Media.Count > 0)
                            {
                                // If the location was removed, the new location is null and
                                // SendMailMediaRequest returns without sending.
                                SendMailMediaRequest(_currentTraining.TrainingLocationID);
                            }
                        }

                        //Send MediaRequest if changed by user
                        if (!HAS_MEDIA_REQ_BEEN_SENT && hasDifferentMedia)
                        {
                            // The location is unchanged but the media changed, so the current
                            // location gets the updated list.
                            SendMailMediaRequest(_currentTraining.TrainingLocationID);
                        }
                    }

                    // Each new trainer gets two mails, a plain one and an ICS one, both carrying
                    // the training's external link.
                    if (newTrainers.Count > 0)
                    {
                        foreach (Guid trainer_id in newTrainers)
                        {
                            SendMailToVirtualOrMsTeamsTrainer(trainer_id, _user, _currentTraining.ExternalLink);
                        }
                    }
                }
            }
        }
    }
}
