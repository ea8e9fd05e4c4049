/*
 * Validates a training event's seat quotas against existing bookings, and its requested media
 * against what is available at the location, loads seat quotas and title defaults into the model,
 * builds the per-day agenda, derives authorization from the related training title, and pushes
 * changes to an online meeting. ValidateSeatCounts works on a copy of Seats and deducts each org
 * unit's booked users from the quotas in a fixed order of fallbacks. UpdateSeats refills Seats and
 * snapshots it into _originalSeats. The agenda is built lazily through the TrainingEventAgendas
 * getter. The authorization lookups cache their results in fields after the first call.
 */
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.Core.Extensions;
using Veldabex.DataAccess;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.SqlTypes;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using WELRODOR.Utils;
using log4net;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.MsTeams;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    public partial class TrainingEventModel : ItemModel, ICloneable, Veldabex.BizObjects.Authorization.IRelatedAuthorization, Veldabex.BizObjects.Authorization.IAuthorized
    {
        /// <summary>
        /// Returns the base validation results when validateBase is true, plus any seat and
        /// waiting-list errors; seat checks run only for an event that already has an Id.
        /// </summary>
        public IEnumerable<ValidationResult> ValidateSeatCounts(ValidationContext validationContext, AppUser currentUser, bool validateBase = true)
        {
            var results = new List<ValidationResult>();

            if (validateBase)
                results = new List<ValidationResult>(base.Validate(validationContext, currentUser));

            // Without an Id there are no bookings to check against, so only the base results are
            // returned.
            if (!Id.HasValue)
                return results;

            if (!IsMicroTraining)
            {
                // For non-micro trainings, quotas that sum to zero count as no maximum entered.
                if (Seats.Select(seat => seat.Value).Sum() == 0)
                    results.Add(new ValidationResult(
                        currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.MaxParticipantsMandatory"),
                        new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.Edit.Label.MaxParticipants") }));
            }

            // The deductions below work on this copy, so the model's Seats stay unchanged.
            var tempSeats = new Dictionary<Guid, int>(Seats);
            var bookingPerOUs = BOTraining.GetTrainingRegisteredSeatsPerOrgUnits((Guid)Id, currentUser.Mandator.TrainingsMultiMandator);
            var organisationUnits = BOOrganisationUnits.GetOrganisationUnitsTreeForTraining(currentUser.Mandator.Id, TrainingTitleID);

            // When the Guid.Empty entry holds seats, every mandator that appears in the bookings
            // must also have its own key in Seats; otherwise one NotAllMandatorsSelected error is
            // added.
            if (tempSeats.Keys.Contains(Guid.Empty) && tempSeats[Guid.Empty] > 0)
            {
                if (!bookingPerOUs.AsEnumerable()
                    .Select(row => row["mandator_id"].GetGuid())
                    .Distinct()
                    .All(mandator_id => tempSeats.Keys.Contains(mandator_id)))
                    results.Add(new ValidationResult(
                        currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.NotAllMandatorsSelected"),
                        new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.Edit.Label.MaxParticipants") }));
            }

            // Released seats from all rows, with null counted as 0, form the last fallback pool in
            // the loop below.
            var remainingUngroupedSeats = bookingPerOUs.AsEnumerable().Sum(row => row.Field<int?>("releasedSeatCount") ?? 0);
            // The waiting-list count is read from the first row only and is 0 when there are no
            // bookings.
            var waitlistLength = bookingPerOUs.Rows.Count > 0 ? (int)bookingPerOUs.Rows[0]["waitingListCount"] : 0;
            // This is true only in multi-mandator mode when no org unit row whose id equals its
            // mandator_id has a quota in tempSeats; in that case any booking unit without its own
            // quota fails at once.
            var multiMandatorWithPermissions = currentUser.Mandator.TrainingsMultiMandator && !organisationUnits.AsEnumerable()
                .Any(row => row["id"].GetGuid() == row["mandator_id"].GetGuid() && tempSeats.ContainsKey(row["mandator_id"].GetGuid()));

            foreach (DataRow bookingPerOU in bookingPerOUs.Rows)
            {
                Guid bookingOrganisationUnit_id = bookingPerOU["bookingOrganisationUnit_id"].GetGuid();
                int seatCountOfOU = bookingPerOU["bookedUserCount"].GetInt(0);
                Guid mandator_id = bookingPerOU["mandator_id"].GetGuid();

                // Rows with no booked users use up no quota.
                if (seatCountOfOU == 0)
                    continue;

                // In single-mandator mode the mandator's quota is used first, but only if it
                // covers the whole count; for example, a quota of 10 with 4 booked leaves 6.
                if (!currentUser.Mandator.TrainingsMultiMandator && tempSeats.ContainsKey(mandator_id) && tempSeats[mandator_id] >= seatCountOfOU)
                    tempSeats[mandator_id] -= seatCountOfOU;
                else
                {
                    if (multiMandatorWithPermissions && !tempSeats.ContainsKey(bookingOrganisationUnit_id))
                    {
                        results.Add(new ValidationResult(
                            currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.MaxParticipantsValue"),
                            new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.Edit.Label.MaxParticipants") }));
                        break;
                    }

                    // The booking unit's own quota is tried next; if it covers the count, the
                    // count is deducted and the row is done.
                    if (tempSeats.ContainsKey(bookingOrganisationUnit_id) && tempSeats[bookingOrganisationUnit_id] > 0)
                    {
                        if (tempSeats[bookingOrganisationUnit_id] >= seatCountOfOU)
                        {
                            tempSeats[bookingOrganisationUnit_id] -= seatCountOfOU;
                            continue;
                        }
                        // A partial quota is used up only when released seats exist: with a quota
                        // of 3 and 5 booked, the quota drops to 0 and the remaining 2 go on to the
                        // fallbacks.
                        if (remainingUngroupedSeats > 0)
                        {
                            seatCountOfOU -= tempSeats[bookingOrganisationUnit_id];
                            tempSeats[bookingOrganisationUnit_id] = 0;
                        }
                    }
                    // The Guid.Empty entry is used next, but only if it covers the whole remaining
                    // count.
                    if (tempSeats.ContainsKey(Guid.Empty) && tempSeats[Guid.Empty] >= seatCountOfOU)
                    {
                        tempSeats[Guid.Empty] -= seatCountOfOU;
                        continue;
                    }
                    bool succMoved = false;
                    // SingleOrDefault yields null when the unit is not in the tree or has no
                    // parent, and throws if the id appears more than once.
                    var parent_id = organisationUnits.AsEnumerable()
                        .Where(row => row["id"].GetGuid() == bookingOrganisationUnit_id)
                        .Select(row => row["parent_id"].GetGuidNullable())
                        .SingleOrDefault();
                    if (parent_id.HasValue)
                    {
                        var parent = organisationUnits.AsEnumerable().SingleOrDefault(row => row["id"].GetGuid() == parent_id.Value);
                        // Walks up the ancestors one by one; the first ancestor whose quota covers
                        // the whole remaining count takes it.
                        while (parent != null)
                        {
                            var tempParentId = parent["id"].GetGuid();
                            if (tempSeats.ContainsKey(tempParentId) && tempSeats[tempParentId] >= seatCountOfOU)
                            {
                                tempSeats[tempParentId] -= seatCountOfOU;
                                tempSeats[bookingOrganisationUnit_id] = 0;  // this checks OUs with their children OUs. So there can't be more seats booked in another place
                                succMoved = true;
                                break;
                            }
                            // Finds the next ancestor by matching the current parent's parent_id
                            // against row ids; the loop ends when no row matches.
                            parent = organisationUnits.AsEnumerable().SingleOrDefault(row => parent["parent_id"].GetGuid() == row["id"].GetGuid());
                        }
                    }
                    // If no ancestor took the count, released seats are the last pool; if they
                    // fall short, one error is added and the loop ends, so at most one
                    // MaxParticipantsValue error is produced per call.
                    if (!succMoved)
                    {
                        // The seats of the root (which has the empty guid as ID) are only remaining seats and can be moved to another orgunit
                        if (remainingUngroupedSeats >= seatCountOfOU)
                            remainingUngroupedSeats -= seatCountOfOU;
                        else
                        {
                            results.Add(new ValidationResult(
                                currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.MaxParticipantsValue"),
                                new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.Edit.Label.MaxParticipants") }));
                            break;
                        }
                    }
                }
            }

            if (waitlistLength > 0)
            {
                // A waiting list that is not empty needs MaxWaitList set and at least as large; a
                // null MaxWaitList always fails here.
                if (!MaxWaitList.HasValue || MaxWaitList.Value < waitlistLength)
                    results.Add(new ValidationResult(
                        currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.MaxWaitingListValue"),
                        new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventInfo.Label.MaxWaitList") }));
            }

            return results;
        }

        /// <summary>
        /// Reports at most one error when any medium requested by this event would exceed the
        /// location's stock in the same period; the check runs only when the location and both
        /// dates are set.
        /// </summary>
        public IEnumerable<ValidationResult> ValidateMediaBooking(ValidationContext validationContext, AppUser currentUser)
        {
            var results = new List<ValidationResult>();

            if (TrainingLocationID != null && StartDate != null && EndDate != null)
            {

                //Media belegung
                DataTable dt = BOTraining.CheckTrainingLocationMediaOverbooking((Guid)TrainingLocationID,
                                    (DateTime)StartDate, (DateTime)EndDate, this.Id);

                if (dt != null)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // A missing location sum becomes Int32.MaxValue, so that medium can never
                        // fail; a missing sumMedia counts as 0.
                        int sumLocationMedia = row["sumLocationMedia"].GetInt(Int32.MaxValue);
                        int sumMedia = row["sumMedia"].GetInt(0);
                        Guid? mediaId = row["id"].GetGuidNullable();

                        // Fails when stock is below what is already booked plus this event's
                        // request; for example, stock 5, booked 3 and requested 3 gives 5 < 6,
                        // which fails.
                        if (mediaId.HasValue && this.Media.ContainsKey(mediaId.Value) && sumLocationMedia < (sumMedia + Media[mediaId.Value]))
                        {
                            results.Add(new ValidationResult(
                                currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.LocationMediaOverlapping"),
                                new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.LocationMediaOverlapping") }));
                            break;
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Replaces Seats with the stored quotas for the current user's MandantId and records them
        /// as the original state.
        /// </summary>
        public void UpdateSeats(AppUser currentUser)
        {
            Guid? orgUnitId = currentUser.MandantId;

            DataTable orgUnitSeats = BOTraining.GetTrainingSeatsCountOrgUnit(orgUnitId, Id, TrainingTitleID, currentUser, true);
            // Rows with a null or negative seatCount are left out, so those units get no key in
            // Seats.
            var orgUnitSeatsAlt = orgUnitSeats.AsEnumerable().Where(row => row.Field<int?>("seatCount").HasValue && row.Field<int?>("seatCount") >= 0);
            this.Seats.Clear();
            foreach (DataRow orgUnitSeat in orgUnitSeatsAlt)
            {
                // Dictionary.Add throws if the result contains the same id twice.
                this.Seats.Add(orgUnitSeat.Field<Guid>("id"), (orgUnitSeat.Field<int>("seatCount")));
            }
            // The snapshot is taken after Seats is filled, so the two start out equal.
            _originalSeats = new Dictionary<Guid, int>(this.Seats);
        }

        /// <summary>
        /// Sets TrainingTitleID and, only when the mandator has an auto-tag pattern, proposes the
        /// next free Tag; the return value is 0 in every case.
        /// </summary>
        public int InitializeTag(AppUser currentUser, Guid trainingTitleId)
        {
            int insertedId = 0;
            TrainingTitleID = trainingTitleId;
            if (currentUser != null && !string.IsNullOrEmpty(currentUser.Mandator.TrainingAutoTagPattern))
            {
                try
                {
                    DataRow titleData = BOTraining.SelectTitle(this.TrainingTitleID);

                    // The tag template is based on StartDate, or on the current time when no start
                    // is set.
                    DateTime baseDate = StartDate != null ? (DateTime)StartDate : DateTime.Now;
                    string tagTemplate = BOTraining.GetTagTemplateForTrainings(currentUser, baseDate, titleData.IsNull("tag") ? string.Empty : titleData["tag"].ToString());
                    this.Tag = BOTraining.GetNextPossibleTrainingEventTagCount(tagTemplate);
                }
                catch (Exception ex)
                {
                    // Any error is logged and swallowed, so Tag keeps its previous value.
                    log.Error("Error trying to format Training Event Tag Suggestion", ex);
                }
            }
            return insertedId;
        }

        /// <summary>
        /// Copies defaults from the training title; LearningTypeId, LearningContent, Title, Tag2
        /// and DurationMinutes are filled only when empty, while the other values are overwritten.
        /// </summary>
        public void InitializeCreation(Guid trainingTitleId, Mandator mandator)
        {
            this.TrainingTitleID = trainingTitleId;
            var titleData = BOTraining.SelectTitle(this.TrainingTitleID);

            // Convert.ToInt32 and the workflow cast throw if these columns are DBNull.
            EducationTimeFromTitle = Convert.ToInt32(titleData["educationTime"]);
            CurrentWorkflow = (BOTraining.WorkflowType)titleData["workflow"];
            if (!LearningTypeId.HasValue) LearningTypeId = titleData["learningType_id"] as int?;
            if (string.IsNullOrEmpty(this.LearningContent)) this.LearningContent = titleData["learningContent"] as string;
            if (string.IsNullOrEmpty(Title)) Title = titleData["Title"] as string;
            // Tag2 is copied only when the mandator's settings enable copying it from the title.
            if (string.IsNullOrEmpty(this.Tag2) && new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.CopyTrainingTitleTag2ToTrainingEvent)
                this.Tag2 = titleData["tag2"] as string;
            if (!titleData.IsNull("calendarColor")) this._calendarColor = Color.FromArgb((int)titleData["calendarColor"]);
            this._onlyQualifiedTrainersAllowed = titleData["onlyQualifiedTrainersAllowed"].GetInt(0) == 1;
            TitleForLearners = titleData.GetColumnValue(BOItems.Columns.TitleForLearnersAdmin, string.Empty);

            if (!DurationMinutes.HasValue) DurationMinutes = titleData["durationMinutes"] as int?;
            MailAddresses = titleData["notificationMailAddresses"] as string;

            // Catalog settings such as costs and policies are taken from the title only for the
            // TrainingAndEduCatalog workflow.
            if (CurrentWorkflow == BOTraining.WorkflowType.TrainingAndEduCatalog)
            {
                IsAvailableForEduCatalog = true;
                this.Costs = titleData.Field<decimal?>(BOItems.Columns.Costs);
                this.CancellationPolicy = titleData.Field<string>(BOItems.Columns.CancellationPolicy);
                this.Requirements = titleData.Field<string>(BOItems.Columns.Requirements);
                this.IsWaitingListAutomaticallyAdvanced = titleData["isWaitingListAutomaticallyAdvanced"].GetBool(false);
            }
            if (!titleData.IsNull("infoUrl")) this.InfoUrl = titleData["infoUrl"] as string;
        }

        /// <summary>
        /// Makes sure there is one agenda day for each calendar day from StartDate to EndDate,
        /// then, once per saved event, overlays the days stored in the database.
        /// </summary>
        private void LoadTrainingEventAgenda()
        {
            // Events without a ProtocolType get no agenda.
            if (ProtocolType == null) return;

            if (EndDate != null && StartDate != null)
            {
                var dayCount = DayCountFromStartEndDate;
                for (var orderId = 0; orderId < dayCount; orderId++)
                {
                    // Days are created only when missing, so times already entered are kept.
                    if (!_agenda.ContainsKey(orderId)) _agenda[orderId] = new TrainingEventAgendaDay(Id.HasValue ? Id.Value : Guid.Empty, orderId);

                    // The first day defaults to the start time and the last day to the end time,
                    // and both are marked active; for a one-day event only the first branch runs.
                    if (orderId == 0)
                    {
                        _agenda[orderId].IsActive = true;
                        if (_agenda[orderId].StartTime == null) _agenda[orderId].StartTime = this.StartDate.Value.TimeOfDay;
                    }
                    else if (orderId == (dayCount - 1))
                    {
                        _agenda[orderId].IsActive = true;
                        if (_agenda[orderId].StartTime == null) _agenda[orderId].StartTime = this.EndDate.Value.TimeOfDay;
                    }
                    else if (_agenda[orderId].StartTime == null)
                    {
                        // Middle days get the default start time and their IsActive is left
                        // unchanged.
                        _agenda[orderId].StartTime = this._trainingAgendaDayDefaultStartTime;
                    }
                }

                // Stored days replace the defaults only for OrderIds within the current range; the
                // flag is set only for saved events, so unsaved events never query.
                if (!_agendaDataLoaded)
                {
                    if (Id.HasValue)
                    {
                        var agendaDays = BOTrainingAgendaDay.SelectDays((Guid)Id);
                        if (agendaDays != null && agendaDays.Count > 0)
                        {
                            foreach (var day in agendaDays)
                                if (_agenda.ContainsKey(day.OrderId)) _agenda[day.OrderId] = day;
                        }
                        _agendaDataLoaded = true;
                    }
                }
            }
        }

        public Dictionary<int, TrainingEventAgendaDay> TrainingEventAgendas
        {
            get
            {
                // The agenda is rebuilt when it is empty or when its size no longer matches the
                // date span.
                if ((_agenda.Count == 0 || (EndDate != null && StartDate != null && _agenda.Count != DayCountFromStartEndDate)))
                    LoadTrainingEventAgenda();

                return _agenda;
            }
        }

        /// <summary>
        /// Only the dates count, not the times: a start at 10:00 and an end two days later at 09:00
        /// give 2 + 1 = 3 days; the result is 0 when either date is missing.
        /// </summary>
        private int DayCountFromStartEndDate => ((EndDate != null && StartDate != null) ? ((DateTime)EndDate).Date.Subtract(((DateTime)StartDate).Date).Days + 1 : 0);

        #region IAuthorized Members

        [NotViewEquatable]
        public ItemType RelatedItemType => ItemType.TrainingEvent;

        /// <summary>
        /// A null result is not cached, so a title with no global right is queried again on each
        /// call and yields NoAccess.
        /// </summary>
        public Right GetRelatedGlobalRight(AppUser appUser)
        {
            if (this._relatedGlobalRight == null)
            {
                var globalRight = BOItems.GetCurrentTrainingTitleGlobalRight(TrainingTitleID, appUser);
                this._relatedGlobalRight = globalRight != null ? (Right?)(int)globalRight["right_global"] : null;
            }
            return _relatedGlobalRight ?? Right.NoAccess;
        }

        public Dictionary<Guid, Right> GetRelatedOrganisationUnitsRights(AppUser appUser)
        {
            // Loaded once from the training title and then reused from the field.
            if (this._relatedOrganisationUnitsRights == null)
                this._relatedOrganisationUnitsRights = BOItems.GetAssignedItemOrganisationUnitsPermissions(this.TrainingTitleID).Value;
            return this._relatedOrganisationUnitsRights;
        }

        /// <summary>
        /// The global right is taken over from the title, while org unit permissions become the
        /// intersection of the event's own permissions and the title's.
        /// </summary>
        public void TakeAuthorizationOfRelatedItem(AppUser appUser)
        {
            Authorization.Global = GetRelatedGlobalRight(appUser);
            Dictionary<Guid, Right> intersectionOfItemOUsRights = Veldabex.BizObjects.Authorization.Authorization.GetIntersectionOfItemOUsRights(Authorization.OrganisationUnitsPermissions, GetRelatedOrganisationUnitsRights(appUser));
            this.Authorization.OrganisationUnitsPermissions = intersectionOfItemOUsRights;
        }

        #endregion

        public object Clone()
        {
            // MemberwiseClone is shallow, so reference fields such as the Seats dictionary are
            // shared between the clone and this object.
            return this.MemberwiseClone();
        }

        public Result UpdateTeamsMeeting(AppUser currentUser)
        {
            // Nothing is sent for events that are neither Teams nor hybrid, for closed events, or
            // for saved events that have already started.
            if ((!IsMsTeams && !IsHybrid) ||
                IsClosed ||
                (Id != null && StartDate != null && StartDate < DateTime.Now))
                return Result.Ok();

            Result result = Result.Fail("Uknown error");
            try
            {
                // The asynchronous update is awaited by blocking on Result, so exceptions arrive
                // wrapped, which is why the handlers below inspect InnerException.
                result = Task.Run(async () =>
                {
                    return await OnlineMeetingManager.UpdateOnlineMeeting(
                        currentUser.VeldabexSettings.Features.MSTeams, this);
                }).Result;
            }
            catch (Exception e)
            {
                log.Error("Failed to update onlineMeeting", e);
                // This specific Graph error is mapped to the localized message that the trainer is
                // not an AAD user.
                if (e.InnerException is Microsoft.Graph.ServiceException se &&
                    se.Message.Contains(
                        "Assigning 'presenter' or 'coorganizer' role to non AAD attendees is not allowed"))
                    return Result.Fail(
                        currentUser.ResourceString(
                            "AdminTool.Inhalt.Trainings.PublishTraining.MSTeams.TrainerNotAAD"));

                // Returns the text between "Message:" and the next period; for example, "Code: X
                // Message: Bad input. More" gives " Bad input".
                if (e.InnerException is Microsoft.Graph.ServiceException se3 && se3.Message.Contains("Message:") &&
                    se3.Message.IndexOf(".", se3.Message.IndexOf("Message:")) >= 0)
                    return Result.Fail(se3.Message.Substring(se3.Message.IndexOf("Message:") + "Message:".Length,
                        se3.Message.IndexOf(".", se3.Message.IndexOf("Message:")) - se3.Message.IndexOf("Message:") -
                        "Message:".Length));
            }

            // Exceptions not matched above fall through with the initial failure, which ends in
            // the generic UpdateFailed message further down.
            if (result.Failure && result.Error.Contains("AAD"))
                return Result.Fail(
                    currentUser.ResourceString(
                        "AdminTool.Inhalt.Trainings.PublishTraining.MSTeams.TrainerNotAAD"));

            // Warnings are logged only; the call still counts as a success.
            if (result.Success && !string.IsNullOrEmpty(result.Warning))
                log.Warn("Online meeting update succeeded, but with warning: " + result.Warning);

            if (!result.Success)
                return Result.Fail(
                    currentUser.Mandator.ResourceString("AdminTool.Inhalt.Trainings.MSTeams.UpdateFailed"));

            return Result.Ok();
        }
    }
}
