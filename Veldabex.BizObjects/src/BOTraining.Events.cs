/*
 * Training events, their titles, seats, overnight stays, contact persons, waiting lists and event
 * tags are read and written here through stored procedures. Reads return the DataTable from
 * DbUtil.SelectTable. The stored-procedure writes go through Execute, which takes parameters built
 * by P and throws when DbUtil.ExecuteProcedure reports failure. Creating or changing an event or
 * title first saves the item row with BOItems.SaveItem, then writes the event or title row under
 * that item's id. Event tags take two calls: GetTagTemplateForTrainings fills the tag and date
 * placeholders, then GetNextPossibleTrainingEventTagCount resolves {count} against the tags
 * already stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Veldabex.BizObjects.Comparers;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// Logger shared by the methods of this file; GetUsersOnWaitlist writes its SQL errors here
        /// before returning a failed Result.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOTraining));

        /// <summary>
        /// Each comparer is fetched once from ModelComparer&lt;T&gt;.View when the class is
        /// initialised and then shared by all calls, since these fields are static readonly.
        /// </summary>
        private static readonly IEqualityComparer<TrainingEventModel> TrainingEventViewComparerInstance = ModelComparer<TrainingEventModel>.View;
        private static readonly IEqualityComparer<TrainingEventModel.TrainingEventAgendaDay> TrainingEventDayViewComparerInstance = ModelComparer<TrainingEventModel.TrainingEventAgendaDay>.View;
        private static readonly IEqualityComparer<TrainingEventModel.TrainingEventAgendaEntry> TrainingEventAgendaViewComparerInstance = ModelComparer<TrainingEventModel.TrainingEventAgendaEntry>.View;
        private static readonly IEqualityComparer<TrainingTitleModel> TrainingTitleViewComparerInstance = ModelComparer<TrainingTitleModel>.View;
        private static readonly IEqualityComparer<TrainingEventMainFocusModel> TrainingMainFocusComparerInstance = ModelComparer<TrainingEventMainFocusModel>.View;

        /// <summary>
        /// The type of a training title, as stored in its trainingType_id column.
        /// </summary>
        public enum EventType
        {
        }

        /// <summary>
        /// Stores the user's overnight stay for the training (isRequired false: no stay wanted).
        /// </summary>
        public static void SetTrainingHostNightDates(Guid training_id, int user_id, Guid? hotel_id, bool isRequired, DateTime? startDate, DateTime? endDate)
        {
            // Nullable hotel and dates go through P, so a missing value reaches the procedure as
            // SQL NULL. A failed call throws from Execute instead of returning quietly.
            Execute("sp_SetTrainingHostNightDates", P("@training_id", training_id), P("@user_id", user_id), P("@hotel_id", hotel_id),
                P("@isRequired", isRequired), P("@startDate", startDate), P("@endDate", endDate));
        }

        /// <summary>
        /// Removes what the user stored about an overnight stay for the training.
        /// </summary>
        public static void RemoveTrainingHostNightDates(Guid training_id, int user_id)
        {
            // Keyed only by training and user, so everything stored for that pair goes in one
            // call, whatever hotel was chosen.
            Execute("sp_RemoveTrainingHostNightDates", P("@training_id", training_id), P("@user_id", user_id));
        }

        /// <summary>
        /// The trainings (id, titleForLearners, availableFrom, availableTo, doneFeedbacks,
        /// neededFeedbacks) whose feedbacks the user has still to give.
        /// </summary>
        public static DataTable GetUserTrainingsWithOpenFeedback(Guid mandator_id, int user_id, bool requireParticipation)
        {
            // The flag is passed straight through; the procedure decides which trainings count
            // when participation is required.
            return DbUtil.SelectTable("sp_GetUserTrainingsWithOpenFeedback", P("@mandator_id", mandator_id), P("@user_id", user_id),
                P("@requireParticipation", requireParticipation));
        }

        /// <summary>
        /// The text of a feedback tile's deadline: the resource "LearnerDesktop.Feedbacks.Expiration.{status}"
        /// filled with the deadline (and the date from which it runs); empty without a deadline.
        /// </summary>
        private static string FeedbackExpirationText(Func<string, string> resourceString, int? expirationStatus, DateTime? expirationDate, DateTime? expirationFromDate)
        {
            // Returning an empty string rather than null lets callers put the result into a tile
            // without a null check.
            if (!expirationDate.HasValue)
                return string.Empty;
            // A null status falls back to key suffix 0. For example, status 2 gives
            // "LearnerDesktop.Feedbacks.Expiration.2". Placeholder {0} gets the deadline and {1}
            // gets the start date or an empty string. Both dates use the current culture's short
            // format, and string.Format throws if the resource lookup returns null.
            return string.Format(resourceString("LearnerDesktop.Feedbacks.Expiration." + (expirationStatus ?? 0)),
                expirationDate.Value.ToShortDateString(), expirationFromDate?.ToShortDateString() ?? string.Empty);
        }

        /// <summary>
        /// The contact persons of a training event (user_id, fullName, phone, email, Address, Country).
        /// </summary>
        public static DataTable GetContactPersons(Guid training_id)
        {
            // The table comes back as the procedure returns it, with no filtering or sorting here.
            return DbUtil.SelectTable("sp_GetTrainingContactPersons", P("@training_id", training_id));
        }

        /// <summary>
        /// The events of a training title as a learner sees them (id, trainingId, title, dates,
        /// location, the user's status, free seats and waiting list, deadlines, overnight stay,
        /// booking expectations); hidePastEvents leaves out those that have ended, moduleId
        /// restricts them to a module's.
        /// </summary>
        public static DataTable GetTrainingsForTrainingTitle(Guid mandator_id, bool multiMandator, Guid trainingTitle_id, int user_id, bool? hidePastEvents, Guid? module_id)
        {
            // A null hidePastEvents or module_id becomes SQL NULL through P, so the procedure's
            // own handling of NULL applies.
            return DbUtil.SelectTable("sp_GetTrainingsForTrainingTitle", P("@mandator_id", mandator_id), P("@multiMandator", multiMandator),
                P("@trainingTitle_id", trainingTitle_id), P("@user_id", user_id), P("@hidePastEvents", hidePastEvents), P("@module_id", module_id));
        }

        /// <summary>
        /// Replaces the contact persons of a training event by the given users.
        /// </summary>
        public static void UpdateContactPersonsToTrainingEvent(Guid training_id, List<int> userIds)
        {
            // The whole id list goes as one parameter built by DbUtil.Param rather than P, so
            // replacing the set takes a single procedure call.
            Execute("sp_UpdateTrainingContactPersons", P("@training_id", training_id), DbUtil.Param("@user_ids", userIds));
        }

        /// <summary>
        /// Saves a new training event: its item row, then its training row. Returns its id.
        /// </summary>
        public static Guid CreateTraining(string mandator_id, Item item, string location, string courseUnits, string contents, string target,
            DateTime? startDate, DateTime? endDate, DateTime? latestBookingDate, DateTime? latestCancellation, DateTime? visibleUntil, string notificationMailAddresses,
            bool expectationMandatory, bool showInAppointmentsCalendar, Guid trainingTitle_id, int createdBy, int? maxWaitList, int? autoReleaseWeeks,
            int isPublished, int isHiddenFromLearners, int isArchived, int isCancelled, bool isMicroTraining, bool isClosed, Guid? organizer_id, int user_id,
            bool inheritEducationTime, bool isVirtual, int? bufferBefore, int? bufferAfter, int? roomSize, string virtualSessionCode, int? activity_id, int? group_id,
            Guid? trainingLocation_id, int? autoInvitationWeeks, int? emailReminderHours, string hintsForParticipants, string organizationalInfo, string participants,
            Guid? mainFocus_id, bool hasOvernightInformation, int? minParticipants, string externalLink, string externalLinkLabel,
            bool isWaitingListAutomaticallyAdvanced, bool isMsTeams, bool isHybrid, int? durationMinutes)
        {
            // The string id is parsed before anything is written. A malformed or null id throws
            // here, and no item row is created.
            Guid mandatorId = new Guid(mandator_id);
            // A null id makes SaveItem create a new item. The id it returns becomes the key of the
            // training row, so this call must run before sp_CreateTraining.
            Guid id = BOItems.SaveItem(user_id, mandatorId, null, item);
            // Flags such as isPublished and isCancelled are sent as ints, others as bools,
            // matching the procedure's parameters. ChangeTraining sends no isMicroTraining,
            // isVirtual, isMsTeams, isHybrid or createdBy. Through these two methods those values
            // are therefore set only here.
            Execute("sp_CreateTraining", P("@id", id), P("@mandator_id", mandatorId), P("@location", location), P("@courseUnits", courseUnits),
                P("@contents", contents), P("@target", target), P("@startDate", startDate), P("@endDate", endDate), P("@latestBookingDate", latestBookingDate),
                P("@latestCancellation", latestCancellation), P("@visibleUntil", visibleUntil), P("@notificationMailAddresses", notificationMailAddresses),
                P("@expectationMandatory", expectationMandatory), P("@showInAppointmentsCalendar", showInAppointmentsCalendar), P("@trainingTitle_id", trainingTitle_id),
                P("@createdBy", createdBy), P("@maxWaitList", maxWaitList), P("@autoReleaseWeeks", autoReleaseWeeks), P("@isPublished", isPublished),
                P("@isHiddenFromLearners", isHiddenFromLearners), P("@isArchived", isArchived), P("@isCancelled", isCancelled), P("@isMicroTraining", isMicroTraining),
                P("@isClosed", isClosed), P("@organizer_id", organizer_id), P("@user_id", user_id), P("@inheritEducationTime", inheritEducationTime),
                P("@isVirtual", isVirtual), P("@bufferBefore", bufferBefore), P("@bufferAfter", bufferAfter), P("@roomSize", roomSize),
                P("@virtualSessionCode", virtualSessionCode), P("@activity_id", activity_id), P("@group_id", group_id), P("@trainingLocation_id", trainingLocation_id),
                P("@autoInvitationWeeks", autoInvitationWeeks), P("@emailReminderHours", emailReminderHours), P("@hintsForParticipants", hintsForParticipants),
                P("@organizationalInfo", organizationalInfo), P("@participants", participants), P("@mainFocus_id", mainFocus_id),
                P("@hasOvernightInformation", hasOvernightInformation), P("@minParticipants", minParticipants), P("@externalLink", externalLink),
                P("@externalLinkLabel", externalLinkLabel), P("@isWaitingListAutomaticallyAdvanced", isWaitingListAutomaticallyAdvanced),
                P("@isMsTeams", isMsTeams), P("@isHybrid", isHybrid), P("@durationMinutes", durationMinutes));
            // The training row and the item row share this id, so callers can use it for either.
            return id;
        }

        /// <summary>
        /// Saves a training event as a new version: its item row, then its training row.
        /// </summary>
        public static void ChangeTraining(Item item, string location, string courseUnits, string contents, string target,
            DateTime? startDate, DateTime? endDate, DateTime? latestBookingDate, DateTime? latestCancellation, DateTime? visibleUntil, string notificationMailAddresses,
            bool expectationMandatory, bool showInAppointmentsCalendar, Guid trainingTitle_id, int? maxWaitList, int? autoReleaseWeeks,
            int isPublished, int isHiddenFromLearners, int isArchived, int isCancelled, bool isClosed, Guid mandator_id, Guid? organizer_id, int user_id,
            bool inheritEducationTime, int? bufferBefore, int? bufferAfter, int? roomSize, string virtualSessionCode, int? activity_id, int? group_id,
            Guid? trainingLocation_id, int? sortOrder, int? autoInvitationWeeks, int? emailReminderHours, string hintsForParticipants, string organizationalInfo,
            string participants, Guid? mainFocus_id, bool hasOvernightInformation, int? minParticipants, string externalLink, string externalLinkLabel,
            bool isWaitingListAutomaticallyAdvanced, int? durationMinutes)
        {
            // The item row is saved first under its existing id, with the version carried by the
            // item. SaveItem's return value is not needed because the training row keeps item.Id.
            BOItems.SaveItem(user_id, mandator_id, item.Id, item, item.Version);
            // Unlike CreateTraining, this call sends sortOrder. It leaves out the values that are
            // fixed at creation.
            Execute("sp_ChangeTraining", P("@id", item.Id), P("@mandator_id", mandator_id), P("@location", location), P("@courseUnits", courseUnits),
                P("@contents", contents), P("@target", target), P("@startDate", startDate), P("@endDate", endDate), P("@latestBookingDate", latestBookingDate),
                P("@latestCancellation", latestCancellation), P("@visibleUntil", visibleUntil), P("@notificationMailAddresses", notificationMailAddresses),
                P("@expectationMandatory", expectationMandatory), P("@showInAppointmentsCalendar", showInAppointmentsCalendar), P("@trainingTitle_id", trainingTitle_id),
                P("@maxWaitList", maxWaitList), P("@autoReleaseWeeks", autoReleaseWeeks), P("@isPublished", isPublished),
                P("@isHiddenFromLearners", isHiddenFromLearners), P("@isArchived", isArchived), P("@isCancelled", isCancelled), P("@isClosed", isClosed),
                P("@organizer_id", organizer_id), P("@user_id", user_id), P("@inheritEducationTime", inheritEducationTime),
                P("@bufferBefore", bufferBefore), P("@bufferAfter", bufferAfter), P("@roomSize", roomSize), P("@virtualSessionCode", virtualSessionCode),
                P("@activity_id", activity_id), P("@group_id", group_id), P("@trainingLocation_id", trainingLocation_id), P("@sortOrder", sortOrder),
                P("@autoInvitationWeeks", autoInvitationWeeks), P("@emailReminderHours", emailReminderHours), P("@hintsForParticipants", hintsForParticipants),
                P("@organizationalInfo", organizationalInfo), P("@participants", participants), P("@mainFocus_id", mainFocus_id),
                P("@hasOvernightInformation", hasOvernightInformation), P("@minParticipants", minParticipants), P("@externalLink", externalLink),
                P("@externalLinkLabel", externalLinkLabel), P("@isWaitingListAutomaticallyAdvanced", isWaitingListAutomaticallyAdvanced),
                P("@durationMinutes", durationMinutes));
        }

        /// <summary>
        /// Marks a training event cancelled (true, null keeps the flag) and closed.
        /// </summary>
        public static void ChangeTrainingStatus(Guid training_id, int user_id, bool? isCancelled, bool isClosed)
        {
            // A null isCancelled becomes SQL NULL through P, which the summary describes as
            // keeping the current flag. isClosed is always sent.
            Execute("sp_ChangeTrainingStatus", P("@training_id", training_id), P("@user_id", user_id), P("@isCancelled", isCancelled), P("@isClosed", isClosed));
        }

        /// <summary>
        /// Removes the overnight stays that users booked in the hotel for the training event.
        /// </summary>
        public static void RemoveAssignedUsersToTrainingHotel(Guid training_id, Guid hotel_id)
        {
            // Both keys are required, so only the stays booked in that one hotel are removed.
            Execute("sp_RemoveAssignedUsersToTrainingHotel", P("@training_id", training_id), P("@hotel_id", hotel_id));
        }

        /// <summary>
        /// Sets the seats of a mandator or organisation unit on the training event; a negative
        /// count removes its seats.
        /// </summary>
        public static void SetTrainingMandatorAssignedSeats(Guid training_id, Guid organisationUnit_id, int seatCount)
        {
            // The seat count goes through unchanged; the procedure itself handles the negative
            // case.
            Execute("sp_SetTrainingMandatorAssignedSeats", P("@training_id", training_id), P("@organisationUnit_id", organisationUnit_id), P("@seatCount", seatCount));
        }

        /// <summary>
        /// Per booking organisation unit of the training event: bookingOrganisationUnit_id,
        /// mandator_id, bookedUserCount, releasedSeatCount and waitingListCount.
        /// </summary>
        public static DataTable GetTrainingRegisteredSeatsPerOrgUnits(Guid training_id, bool multiMandator)
        {
            // multiMandator is passed through and decides in the procedure which mandators' units
            // are listed.
            return DbUtil.SelectTable("sp_GetTrainingRegisteredSeatsPerOrgUnits", P("@training_id", training_id), P("@multiMandator", multiMandator));
        }

        /// <summary>
        /// The tag pattern of the mandator (TrainingAutoTagPattern) for a training event: {tag}
        /// becomes the title's tag, {yyyy}, {yy}, {MM} and {dd} the date's parts; {count} stays for
        /// GetNextPossibleTrainingEventTagCount.
        /// </summary>
        public static string GetTagTemplateForTrainings(AppUser currentUser, DateTime date, string titleTag)
        {
            // Replace is ordinal and case-sensitive, so only these exact spellings are filled.
            // {tag} is replaced first, so any date placeholder inside the title's tag is filled as
            // well. {yy} is the last two digits of the year, and {MM} and {dd} are zero-padded. A
            // null titleTag counts as empty, but a mandator without a pattern throws here.
            return currentUser.Mandator.TrainingAutoTagPattern
                .Replace("{tag}", titleTag ?? string.Empty)
                .Replace("{yyyy}", date.ToString("yyyy")).Replace("{yy}", date.ToString("yy"))
                .Replace("{MM}", date.ToString("MM")).Replace("{dd}", date.ToString("dd"));
        }

        /// <summary>
        /// The template with {count} replaced by the next number that no training event's tag of
        /// that form uses yet (two digits at least); a template without {count} stays as it is.
        /// </summary>
        public static string GetNextPossibleTrainingEventTagCount(string tagTemplate)
        {
            // Only the first occurrence matters, because IndexOf finds the first. A second {count}
            // stays as literal text in the suffix.
            const string counter = "{count}";
            int position = tagTemplate.IndexOf(counter, StringComparison.Ordinal);
            // A template without a counter needs no database lookup and comes back unchanged.
            if (position < 0)
                return tagTemplate;
            // The text around the counter is kept so that stored tags can be matched against it
            // and the result rebuilt around the new number.
            string prefix = tagTemplate.Substring(0, position), suffix = tagTemplate.Substring(position + counter.Length);
            // Prefix and suffix are escaped, so characters such as "." or "(" in a tag count
            // literally. The anchors and (\d+) accept only tags where digits alone fill the
            // counter's place.
            var pattern = new Regex("^" + Regex.Escape(prefix) + "(\\d+)" + Regex.Escape(suffix) + "$");
            // The LIKE pattern is only a coarse filter: its % also matches non-digits, so the
            // regex re-checks each tag. For example, with template "ABC-{count}" and stored tags
            // "ABC-01", "ABC-07" and "ABC-x", only 1 and 7 parse and max is 7. A null tag becomes
            // an empty string, which never matches because at least one digit is required. With no
            // match at all, DefaultIfEmpty gives 0. A digit run beyond int range makes int.Parse
            // throw.
            int max = DbUtil.SelectTable("sp_GetTrainingEventTagsLike", P("@pattern", DbUtil.WildcardSearch(prefix, false, false, false) + "%" + DbUtil.WildcardSearch(suffix, false, false, false)))
                .AsEnumerable()
                .Select(row => pattern.Match(row["tag"] as string ?? string.Empty))
                .Where(match => match.Success)
                .Select(match => int.Parse(match.Groups[1].Value))
                .DefaultIfEmpty(0)
                .Max();
            // The format "00" gives at least two digits but does not cut longer numbers. So max 7
            // gives "ABC-08", no match gives "ABC-01", and max 100 gives "ABC-101".
            return prefix + (max + 1).ToString("00") + suffix;
        }

        /// <summary>
        /// The mail recipient data of a user for a mail about the training event.
        /// </summary>
        public static Result<MailRecipient> GetTrainingMailRecipientData(Mandator mandator, Guid trainingId, int userId)
        {
            // The user row is looked up by id alone; the mandator only supplies values for the
            // other columns.
            DataRow user = BOUser.SelectByID(userId);
            // A missing user becomes a failed Result carrying both ids instead of an exception, so
            // mail sending can report and go on.
            if (user == null)
                return Result.Fail<MailRecipient>(string.Format("User {0} not found for a mail about training {1}", userId, trainingId));
            // mandator.Id and mandator.DefaultLanguageId are the second arguments for mandator_id
            // and Language_ID. They play the same role there that empty strings and 0 play for the
            // other columns. gender is read as an int and cast to Gender, with 0 as its second
            // argument.
            return Result.Ok(new MailRecipient
            {
                UserId = userId,
                MandatorId = user.GetColumnValue("mandator_id", mandator.Id),
                Logon = user.GetColumnValue("descUserCn", string.Empty),
                FirstName = user.GetColumnValue("firstname", string.Empty),
                LastName = user.GetColumnValue("lastname", string.Empty),
                Email = user.GetColumnValue("email", string.Empty),
                LanguageId = user.GetColumnValue("Language_ID", mandator.DefaultLanguageId),
                Gender = (Gender)user.GetColumnValue("gender", 0)
            });
        }

        /// <summary>
        /// The mail recipient data of the user a booking mail of the training event is about.
        /// </summary>
        public static Result<MailRecipient> GetTrainingMailRecipientData(ItemBooking.TrainingItemBookingContext context)
        {
            // The booking context carries only ids. The mandator is loaded from its id, and the
            // work goes to the overload above.
            return GetTrainingMailRecipientData(BOMandator.GetMandator(context.MandatorId), context.TrainingId, context.UserId);
        }

        /// <summary>
        /// The users (user_id ...) booked on the training event, of the mandator or of all (null).
        /// </summary>
        public static DataTable GetUsersForTrainingActive(Guid? mandator_id, Guid training_id)
        {
            // A null mandator_id becomes SQL NULL through P, which the procedure takes as all
            // mandators.
            return DbUtil.SelectTable("sp_GetUsersForTrainingActive", P("@mandator_id", mandator_id), P("@training_id", training_id));
        }

        /// <summary>
        /// The users on the training event's waiting list, in the order they came.
        /// </summary>
        public static Result<List<TrainingUsersOnWaitList>> GetUsersOnWaitlist(Guid training_id)
        {
            // Only SqlException is caught; any other error from the query or the row mapping
            // reaches the caller.
            try
            {
                // The mandator is passed as null so that every mandator's entries come back. Rows
                // are kept only when statusCode equals the enum name of S27_IS_WAITING, an
                // ordinal, case-sensitive string comparison. OrderBy is stable, so users with the
                // same actionTime keep the procedure's row order. A row that yields
                // DateTime.MinValue sorts to the front.
                return Result.Ok(DbUtil.SelectTable("sp_GetTrainingUsersOnWaitList", P("@training_id", training_id), P("@mandator_id", null))
                    .AsEnumerable()
                    .Where(row => row.GetColumnValue("statusCode", string.Empty) == BookingStatus.S27_IS_WAITING.ToString())
                    .Select(row => new TrainingUsersOnWaitList
                    {
                        UserId = row.GetColumnValue("user_id", 0),
                        StatusCode = row.GetColumnValue<string>("statusCode"),
                        MandatorId = row.GetColumnValue("mandator_id", Guid.Empty),
                        BookingOrganisationUnitId = row.GetColumnValue<Guid?>("bookingOrganisationUnit_id"),
                        ActionTime = row.GetColumnValue("actionTime", DateTime.MinValue),
                        HybridParticipation = row.GetColumnValue("hybridParticipation", default(HybridParticipation))
                    })
                    .OrderBy(user => user.ActionTime)
                    .ToList());
            }
            catch (SqlException e)
            {
                // The full exception, with its stack trace, goes to the log, while the caller gets
                // only the message.
                log.Error("SQL Exception occurred when executing 'sp_GetTrainingUsersOnWaitList'", e);
                // Callers see a failed Result carrying the SQL error text instead of an exception.
                return Result.Fail<List<TrainingUsersOnWaitList>>(e.Message);
            }
        }

        /// <summary>
        /// The mandators (mandator_id) that have seats on the training title's events; an empty
        /// mandator id means all.
        /// </summary>
        public static DataTable SelectNeededSeats(Guid mandator_id, Guid trainingTitle_id)
        {
            // P converts only null to SQL NULL, so Guid.Empty is sent as a real value. The
            // procedure reads that value as all mandators.
            return DbUtil.SelectTable("sp_SelectNeededSeats", P("@mandator_id", mandator_id), P("@trainingTitle_id", trainingTitle_id));
        }

        /// <summary>
        /// Replaces the mandators a training title is shared with.
        /// </summary>
        public static void ApplyMandatorsToTrainingTitle(Guid trainingTitle_id, List<Guid> mandator_ids)
        {
            // As with contact persons, the whole set goes in one DbUtil.Param parameter, and the
            // procedure replaces the old assignment.
            Execute("sp_ApplyMandatorsToTrainingTitle", P("@trainingTitle_id", trainingTitle_id), DbUtil.Param("@mandator_ids", mandator_ids));
        }

        /// <summary>
        /// Saves a new training title: its item row, its contact, then its title row. Returns its id.
        /// </summary>
        public static Guid CreateTitle(Guid mandator_id, WorkflowType workflow, Item item, string contents, string target, string approach, string participants,
            string participantCount, string duration, string trainers, Guid? test_id, string department, EventType? trainingType_id, int? calendarColor,
            bool showInCurriculum, bool isArchived, int user_id, string objective, string notificationMailAddresses, Guid invitationMailTemplate_id,
            int? maxEventDurationDays, Guid? protocolType_id, BOContacts.Contact contact, bool onlyQualifiedTrainersAllowed, bool isWaitingListAutomaticallyAdvanced,
            int? endFeedbackReminderMonths, bool allowReservation, Guid? eventFeedback_id, int? eventFeedbackStartWeeks, int? eventFeedbackRepeatWeeks,
            int? eventFeedbackEndMonths, int? durationMinutes)
        {
            // A null id makes SaveItem create the item. Its id keys the title row written next, so
            // the order cannot be swapped.
            Guid id = BOItems.SaveItem(user_id, mandator_id, null, item);
            // workflow is sent as its int value. trainingType_id is cast to int? so that a missing
            // type becomes SQL NULL. EventType declares no members, so its values pass as raw
            // numbers. Only the contact's Id is sent, and a null contact gives SQL NULL.
            Execute("sp_CreateTrainingTitle", P("@id", id), P("@mandator_id", mandator_id), P("@workflow", (int)workflow), P("@contents", contents),
                P("@target", target), P("@approach", approach), P("@participants", participants), P("@participantCount", participantCount),
                P("@duration", duration), P("@trainers", trainers), P("@test_id", test_id), P("@department", department),
                P("@trainingType_id", (int?)trainingType_id), P("@calendarColor", calendarColor), P("@showInCurriculum", showInCurriculum),
                P("@isArchived", isArchived), P("@user_id", user_id), P("@objective", objective), P("@notificationMailAddresses", notificationMailAddresses),
                P("@invitationMailTemplate_id", invitationMailTemplate_id), P("@maxEventDurationDays", maxEventDurationDays), P("@protocolType_id", protocolType_id),
                P("@contact_id", contact?.Id), P("@onlyQualifiedTrainersAllowed", onlyQualifiedTrainersAllowed), P("@isWaitingListAutomaticallyAdvanced", isWaitingListAutomaticallyAdvanced),
                P("@endFeedbackReminderMonths", endFeedbackReminderMonths), P("@allowReservation", allowReservation), P("@eventFeedback_id", eventFeedback_id),
                P("@eventFeedbackStartWeeks", eventFeedbackStartWeeks), P("@eventFeedbackRepeatWeeks", eventFeedbackRepeatWeeks),
                P("@eventFeedbackEndMonths", eventFeedbackEndMonths), P("@durationMinutes", durationMinutes));
            // The new title's id is the item id returned by SaveItem above.
            return id;
        }

        /// <summary>
        /// Saves a training title as a new version of the given main version: its item row, then its title row.
        /// </summary>
        public static void ChangeTitle(Item item, string contents, string target, string approach, string participants, string participantCount,
            string duration, string trainers, Guid? test_id, string department, EventType? trainingType_id, int? workflow, int? calendarColor,
            bool showInCurriculum, bool isArchived, AppUser currentUser, int? mainVersion, Guid invitationMailTemplate_id, int? maxEventDurationDays,
            Guid? protocolType_id, string objective, string notificationMailAddresses, int? protocolType_version, bool onlyQualifiedTrainersAllowed,
            bool isWaitingListAutomaticallyAdvanced, int? endFeedbackReminderMonths, bool allowReservation, Guid? eventFeedback_id,
            int? eventFeedbackStartWeeks, int? eventFeedbackRepeatWeeks, int? eventFeedbackEndMonths, int? durationMinutes)
        {
            // The current user supplies both the saving user and the mandator. mainVersion goes to
            // SaveItem as the version to save against, and null is passed through as it is.
            BOItems.SaveItem(currentUser.UserId, currentUser.MandantId, item.Id, item, mainVersion);
            // Here workflow is an int? rather than a WorkflowType, so null becomes SQL NULL.
            // Unlike CreateTitle, this call sends protocolType_version but no mandator or contact.
            Execute("sp_ChangeTrainingTitle", P("@id", item.Id), P("@contents", contents), P("@target", target), P("@approach", approach),
                P("@participants", participants), P("@participantCount", participantCount), P("@duration", duration), P("@trainers", trainers),
                P("@test_id", test_id), P("@department", department), P("@trainingType_id", (int?)trainingType_id), P("@workflow", workflow),
                P("@calendarColor", calendarColor), P("@showInCurriculum", showInCurriculum), P("@isArchived", isArchived), P("@user_id", currentUser.UserId),
                P("@invitationMailTemplate_id", invitationMailTemplate_id), P("@maxEventDurationDays", maxEventDurationDays), P("@protocolType_id", protocolType_id),
                P("@objective", objective), P("@notificationMailAddresses", notificationMailAddresses), P("@protocolType_version", protocolType_version),
                P("@onlyQualifiedTrainersAllowed", onlyQualifiedTrainersAllowed), P("@isWaitingListAutomaticallyAdvanced", isWaitingListAutomaticallyAdvanced),
                P("@endFeedbackReminderMonths", endFeedbackReminderMonths), P("@allowReservation", allowReservation), P("@eventFeedback_id", eventFeedback_id),
                P("@eventFeedbackStartWeeks", eventFeedbackStartWeeks), P("@eventFeedbackRepeatWeeks", eventFeedbackRepeatWeeks),
                P("@eventFeedbackEndMonths", eventFeedbackEndMonths), P("@durationMinutes", durationMinutes));
        }

        /// <summary>
        /// The training events (id, title, startDate, endDate, trainingTitle_id ...) that the user
        /// may see under the given filters.
        /// </summary>
        public static DataTable SelectEventsSimple(Guid mandator_id, bool multiMandator, int user_id, WorkflowType workflow, string searchText, string tag,
            Guid? trainingTitle_id, Guid? trainingLocation_id, List<Guid> organisationUnit_ids, bool includeSubUnits, List<int> targetGroup_ids,
            bool seeAllTrainingsWithLimitedView, bool onlyPublished, bool onlyNotPublished, bool onlyCancelled, bool onlyClosed, bool onlyArchived,
            bool onlyMicroTrainings, bool onlyVirtual, DateTime? fromDate, DateTime? untilDate)
        {
            // The id lists go as DbUtil.Param parameters, the rest through P. workflow is sent as
            // its int value, and null dates or ids become SQL NULL.
            return DbUtil.SelectTable("sp_SelectEventsSimple", P("@mandator_id", mandator_id), P("@multiMandator", multiMandator), P("@user_id", user_id),
                P("@workflow", (int)workflow), P("@searchText", searchText), P("@tag", tag), P("@trainingTitle_id", trainingTitle_id),
                P("@trainingLocation_id", trainingLocation_id), DbUtil.Param("@organisationUnit_ids", organisationUnit_ids), P("@includeSubUnits", includeSubUnits),
                DbUtil.Param("@targetGroup_ids", targetGroup_ids), P("@seeAllTrainingsWithLimitedView", seeAllTrainingsWithLimitedView),
                P("@onlyPublished", onlyPublished), P("@onlyNotPublished", onlyNotPublished), P("@onlyCancelled", onlyCancelled), P("@onlyClosed", onlyClosed),
                P("@onlyArchived", onlyArchived), P("@onlyMicroTrainings", onlyMicroTrainings), P("@onlyVirtual", onlyVirtual),
                P("@fromDate", fromDate), P("@untilDate", untilDate));
        }

        /// <summary>
        /// Because value is typed object, even a literal 0 is boxed and reaches the
        /// SqlParameter(string, object) constructor, so the value is always taken as a value and
        /// never as an SqlDbType.
        /// </summary>
        private static SqlParameter P(string name, object value)
        {
            // ADO.NET does not send a parameter whose Value is null, so the procedure would see it
            // as missing. DBNull.Value sends an explicit SQL NULL instead.
            return new SqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Turns a false result from DbUtil.ExecuteProcedure into an exception. The void methods
        /// above therefore never report failure by returning.
        /// </summary>
        private static void Execute(string procedureName, params SqlParameter[] parameters)
        {
            // The exception carries the procedure name and -1 as its code, so the log shows which
            // call failed.
            if (!DbUtil.ExecuteProcedure(procedureName, parameters))
                throw new Veldabex.BizObjects.Exceptions.DatabaseException(procedureName, -1);
        }
    }
}
