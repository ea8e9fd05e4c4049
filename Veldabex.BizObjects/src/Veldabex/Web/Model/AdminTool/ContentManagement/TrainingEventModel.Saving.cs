/*
 * Writes an edited training event back to the database and checks its form input before that.
 * SaveDataToDatabase maps the model to a DTO and either creates the event or changes it. It then
 * syncs each related list (trainers, hotels, rooms, media, seats, contact persons, agenda days, OU
 * permissions) by comparing the edited values with the `_original…` snapshots or with rows read
 * back from the database. Only the differences are written, and each hotel, room, media or
 * location change is logged. Validate collects every rule violation as a ValidationResult instead
 * of stopping at the first one.
 */
using System;
using Veldabex.BizObjects;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.BizObjects.Mapper.DTO;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using WELRODOR.Utils;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.Enums;
using WaitingListAdvancement = Veldabex.BizObjects.WaitingListAdvancement;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    public partial class TrainingEventModel
        : ItemModel, ICloneable, IRelatedAuthorization
    {
        #region model handling

        /// <summary>
        /// Runs for both new and existing events; isNew is captured before the create call assigns
        /// Id, because every later branch relies on Id being non-null.
        /// </summary>
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            bool tainersChanged = false;
            bool isNew = Id == null;

            // Derived flag: an event is offered to learners only when it is published, not
            // cancelled and not hidden, so clearing any one of these three withdraws it.
            IsAvailableForLearners = !IsCancelled && !IsHiddenFromLearners && IsPublished;

            string mails = MailAddresses;
            // Line breaks and tabs are removed so the address list reaches the database as a
            // single line; a null or empty value is passed on unchanged.
            if (!string.IsNullOrEmpty(mails))
            {
                mails = mails.Replace("\n", "");
                mails = mails.Replace("\r", "");
                mails = mails.Replace("\t", "");
            }

            var result = ItemMapper.MapViewToDto(this, currentUser.MandantId);

            // A failed mapping aborts the whole save before anything is written, so no partial
            // event is created.
            if (result.Failure)
            {
                throw new Exception("Cannot map ItemModel to DTO in TrainingEventModel!");
            }

            var dto = result.Value;
            // The language is set to 1031 only when the mapper left it null; any language already
            // set is kept.
            dto.LanguageId = dto.LanguageId ?? 1031;
            dto.RightGlobal = (int)Authorization.Global;
            dto.OwnerId = Authorization.NewOwnerId;
            dto.IsAvailableForEduCatalog = false;
            dto.IsVisibleInEducationCard = (byte)(ShowAppointmentInEducationCard ? 1 : 0);

            if (isNew)
            {
                // The publish argument is 1 for every micro training whatever IsPublished says,
                // and 0 only for a normal event that is not published; the returned key becomes
                // the model's Id.
                Id = BOTraining.CreateTraining(
                    currentUser.Mandator.Id.ToString(),
                    dto,
                    Location,
                    CourseUnits,
                    string.Empty,
                    string.Empty,
                    StartDate,
                    EndDate,
                    currentUser.ParseDateTimeString(LatestBookingDate),
                    currentUser.ParseDateTimeString(LatestCancellation),
                    currentUser.ParseDateTimeString(VisibleUntil),
                    mails,
                    ExpectationMandatory,
                    ShowInAppointmentsCalendar,
                    TrainingTitleID,
                    currentUser.UserId,
                    MaxWaitList,
                    AutoReleaseWeeks,
                    !IsMicroTraining && !IsPublished ? 0 : 1,
                    IsHiddenFromLearners ? 1 : 0,
                    IsArchived ? 1 : 0,
                    IsCancelled ? 1 : 0,
                    IsMicroTraining,
                    IsMicroTraining,
                    OrganizerId,
                    currentUser.UserId,
                    InheritEducationTime,
                    IsVirtual,
                    BufferBefore,
                    BufferAfter,
                    RoomSize,
                    VirtualSessionCode,
                    ActivityId,
                    GroupId,
                    TrainingLocationID,
                    AutoInvitationWeeks,
                    EmailReminderHours,
                    HintsForParticipants,
                    OrganizationalInfo,
                    Participants,
                    MainFocusId,
                    HasOvernightInformation,
                    MinParticipants,
                    ExternalLink,
                    ExternalLinkLabel,
                    IsWaitingListAutomaticallyAdvanced,
                    IsMsTeams,
                    IsHybrid,
                    DurationMinutes
                );

                // Selecting the newly created training right after creation happens before any
                // trainers, hotels or rooms are attached to the new key.
                BOTraining.Select(currentUser.Mandator.Id, (Guid)Id);

                // A new event has no stored trainers, so any entered trainer counts as a change
                // and is applied further below.
                if (Trainers != null && Trainers.Count > 0)
                {
                    tainersChanged = true;
                }
            }
            else
            {
                // On update the closed flag is passed along with the micro-training flag, so a
                // closed normal event is handled here like a micro training.
                BOTraining.ChangeTraining(
                    dto,
                    Location,
                    CourseUnits,
                    string.Empty,
                    string.Empty,
                    StartDate,
                    EndDate,
                    currentUser.ParseDateTimeString(LatestBookingDate),
                    currentUser.ParseDateTimeString(LatestCancellation),
                    currentUser.ParseDateTimeString(VisibleUntil),
                    mails,
                    ExpectationMandatory,
                    ShowInAppointmentsCalendar,
                    TrainingTitleID,
                    MaxWaitList,
                    AutoReleaseWeeks,
                    !IsMicroTraining && !IsPublished ? 0 : 1,
                    IsHiddenFromLearners ? 1 : 0,
                    IsArchived ? 1 : 0,
                    IsCancelled ? 1 : 0,
                    IsMicroTraining || IsClosed,
                    currentUser.Mandator.Id,
                    OrganizerId,
                    currentUser.UserId,
                    InheritEducationTime,
                    BufferBefore,
                    BufferAfter,
                    RoomSize,
                    VirtualSessionCode,
                    ActivityId,
                    GroupId,
                    TrainingLocationID,
                    null,
                    AutoInvitationWeeks,
                    EmailReminderHours,
                    HintsForParticipants,
                    OrganizationalInfo,
                    Participants,
                    MainFocusId,
                    HasOvernightInformation,
                    MinParticipants,
                    ExternalLink,
                    ExternalLinkLabel,
                    IsWaitingListAutomaticallyAdvanced,
                    DurationMinutes
                );

                // Stored trainers are compared with the edited list position by position. For
                // example, stored [A, B] against edited [B, A] counts as a change even though the
                // set is the same, because the order becomes the trainers' sequence numbers.
                DataTable dt = BOTrainers.SelectForTraining((Guid)Id, null, null);

                if (dt.Rows.Count != Trainers.Count)
                {
                    tainersChanged = true;
                }
                else
                {
                    for (int i = 0; i < Trainers.Count; i++)
                    {
                        if (dt.Rows[i]["id"].ToString() != Trainers[i].ToString())
                        {
                            tainersChanged = true;
                            break;
                        }
                    }
                }

                if (tainersChanged)
                {
                    // A changed trainer list is removed completely and rebuilt further below,
                    // rather than edited one entry at a time.
                    BOTrainers.RemoveTrainersFromTrainingEvent((Guid)Id);
                }

                // Remove hotels that are not assigned anymore
                List<Guid> removedHotels = _originalHotels.Except(Hotels).ToList();

                // Each hotel that was in the snapshot but is no longer selected has its assigned
                // users removed before the hotel link itself is removed, and the removal is logged
                // with the hotel's title.
                foreach (Guid id in removedHotels)
                {
                    BOTraining.RemoveAssignedUsersToTrainingHotel((Guid)Id, id);
                    BOHotels.RemoveHotelsFromTrainingEvent((Guid)Id, id);

                    DataRow hotel = BOHotels.GetHotel(id);
                    currentUser.LogAction(EnumAction.ActRemoveHotelFromTraining, string.Format("Hotel '{0}' removed from training event '{1}'.",
                                                                                               hotel["title"],
                                                                                               Title),
                                                                                               0, id, Id);
                }

                // Remove rooms that are not assigned anymore
                List<Guid> removedRooms = _originalRooms.Except(Rooms).ToList();

                // A room that was dropped from the selection has its booking for this event
                // released and logged.
                foreach (Guid id in removedRooms)
                {
                    BOTrainingLocations.RemoveLocationRoomsFromTrainingEvent((Guid)Id, id);

                    DataRow room = BOTrainingLocations.GetTrainingLocationRoom(id);
                    currentUser.LogAction(EnumAction.ActRemoveRoomFromTraining, string.Format("Room '{0}' removed from training event '{1}'.",
                                                                                              room["title"],
                                                                                              Title),
                                                                                              0, id, Id);
                }

                // Remove media that are not assigned anymore
                var removedMedia = _originalMedia;
                // Media still selected are taken out of the set of removed media by key, so only
                // media that were dropped entirely are unbooked below; a media item whose quantity
                // changed is kept.
                foreach (var media in Media)
                {
                    removedMedia.Remove(media.Key);
                }

                foreach (var media in removedMedia)
                {
                    // The title is read after the booking is removed, only to write the log entry.
                    BOTrainingLocations.RemoveMediaFromItem((Guid)Id, media.Key);

                    DataRow med = BOTrainingLocations.GetTrainingLocationMedia(media.Key);
                    currentUser.LogAction(EnumAction.ActRemoveMediaFromTraining, string.Format("Media '{0}' removed from training event '{1}'.",
                                                                                               med["title"],
                                                                                               Title),
                                                                                               0, media.Key, Id);
                }
            }
            // Trainers are applied with 1-based positions in list order, each with its own virtual
            // session code when one was entered. The module cache for this event is cleared so
            // that cached data shows the new trainers.
            if (tainersChanged)
            {
                for (int i = 0; i < Trainers.Count; i++)
                {
                    BOTrainers.ApplyTrainerToTrainingEvent(Trainers[i], (Guid)Id, i + 1, TrainersVirtualSessionCodes.ContainsKey(Trainers[i]) ? TrainersVirtualSessionCodes[Trainers[i]] : null);
                }

                BOModules.Instance.InvalidateModuleCache(null, (Guid)Id);
            }

            if (Hotels != null)
            {
                // Only hotels that are not yet linked are added, with their list position plus one
                // as order. A log entry is written only when the apply call reports success.
                DataTable dt = BOHotels.GetHotelsForTrainingEvent((Guid)Id, null);
                for (int i = 0; i < Hotels.Count; i++)
                {
                    if (dt.AsEnumerable().Where(h => h["hotel_id"].ToString() == Hotels[i].ToString()).Count() == 0)
                    {
                        if (BOHotels.ApplyHotelToTrainingEvent(Hotels[i], (Guid)Id, i + 1))
                        {
                            DataRow hotel = BOHotels.GetHotel(Hotels[i]);
                            currentUser.LogAction(EnumAction.ActAssignHotelToTraining, string.Format("Hotel '{0}' assigned to training event '{1}'.",
                                                                                                     hotel["title"],
                                                                                                     Title),
                                                                                                     0, Hotels[i], Id);
                        }
                    }
                }
            }

            SaveAnnotations(currentUser);

            // Assignments are saved only when the base model reports a change, while annotations
            // are saved on every call.
            if (base.HasChanged)
            {
                SaveAssignments(currentUser);
            }

            // When a location is set, its assignment is only logged here. Clearing the location
            // also releases every room booked for the event, which is why the delete is called
            // with a null room.
            if (LocationChanged)
            {
                if (TrainingLocationID != null)
                {
                    DataRow loc = BOTrainingLocations.GetTrainingLocation((Guid)TrainingLocationID);
                    currentUser.LogAction(EnumAction.ActAssignLocationToTraining, string.Format("Location '{0}' assigned to training event '{1}'.",
                                                                                                loc["title"],
                                                                                                Title),
                                                                                                0, TrainingLocationID, Id);
                }
                else
                {
                    BOTrainingLocations.RemoveLocationRoomsFromTrainingEvent((Guid)Id, null);
                    currentUser.LogAction(EnumAction.ActRemoveLocationFromTraining, string.Format("Location removed for training event '{0}'.",
                                                                                                  Title),
                                                                                                  0, Id);
                }

                // The flag is reset so that a second save of the same model does not log the
                // location change again.
                LocationChanged = false;
            }

            if (Rooms != null)
            {
                DataTable dt = BOTrainingLocations.GetRoomsForTraining((Guid)Id);
                for (int i = 0; i < Rooms.Count; i++)
                {
                    // A room is logged only when booking it returns a non-null result; rooms that
                    // are already booked are skipped.
                    if (dt.AsEnumerable().Where(r => r["room_id"].ToString() == Rooms[i].ToString()).Count() == 0)
                    {
                        if (BOTrainingLocations.BookLocationRoomForTraining(Rooms[i], (Guid)Id) != null)
                        {
                            DataRow loc = BOTrainingLocations.GetTrainingLocationRoom(Rooms[i]);
                            currentUser.LogAction(EnumAction.ActAssignRoomToTraining, string.Format("Room '{0}' assigned to training event '{1}'.",
                                                                                                    loc["title"],
                                                                                                    Title),
                                                                                                    0, Rooms[i], Id);
                        }
                    }
                }
            }

            if (Media != null)
            {
                DataTable dt = BOTrainingLocations.GetMediaForItem((Guid)Id);
                foreach (var media in Media)
                {
                    // A media row counts as already booked only when both the id and the quantity
                    // match. For example, changing a projector from 2 to 3 books it again with
                    // quantity 3 and logs it as assigned.
                    if (dt.AsEnumerable().Where(m => m["media_id"].ToString() == media.Key.ToString() && int.Parse(m["quantity"].ToString()) == media.Value).Count() == 0)
                    {
                        BOTrainingLocations.BookMediaForItem(media.Key, (Guid)Id, media.Value);

                        DataRow med = BOTrainingLocations.GetTrainingLocationMedia(media.Key);
                        currentUser.LogAction(EnumAction.ActAssignMediaToTraining, string.Format("Media '{0}' assigned to training event '{1}'.",
                                                                                                  med["title"],
                                                                                                  Title),
                                                                                                  0, media.Key, Id);
                    }
                }
            }

            if (Seats != null && Id.HasValue)
            {
                // Every mandator in the seat snapshot is first reset to -1, so a mandator that was
                // removed from the edited seats keeps no old allocation.
                foreach (var mandatorId in _originalSeats.Keys)
                {
                    BOTraining.SetTrainingMandatorAssignedSeats((Guid)Id, mandatorId, -1);
                }

                if (_seats.Count > 0)
                {
                    bool seatsIncreased = false;

                    // Seats are written starting with the largest allocation. A mandator counts as
                    // increased when it is new or has more seats than before; for example, a
                    // snapshot {A:5} edited to {A:7, B:2} marks both A and B.
                    foreach (var seat in _seats.OrderByDescending(entry => entry.Value))
                    {
                        BOTraining.SetTrainingMandatorAssignedSeats((Guid)Id, seat.Key, seat.Value);

                        if (IsWaitingListAutomaticallyAdvanced)
                        {
                            if (!_originalSeats.ContainsKey(seat.Key) || _originalSeats[seat.Key] < seat.Value)
                            {
                                seatsIncreased = true;
                            }
                        }
                    }

                    // Waiting-list entries are moved up only when automatic advancement is on, at
                    // least one mandator gained seats, and the event is neither closed nor
                    // cancelled.
                    if (IsWaitingListAutomaticallyAdvanced && seatsIncreased && !IsClosed && !IsCancelled)
                    {
                        WaitingListAdvancement.WaitingListAdvancementBooking.ExecuteForNewSeats(Id.Value, "increasing the amount of seats", currentUser.MandantId, null);
                    }
                }
            }

            if (Id.HasValue)
            {
                // The contact persons are saved by key and then copied into a new snapshot, so the
                // next comparison starts from what was just stored.
                BOTraining.UpdateContactPersonsToTrainingEvent((Guid)Id, _contactPersons.Keys.ToList());
                _originalContactPersons = new Dictionary<int, string>(_contactPersons);
            }

            if (Id.HasValue)
            {
                if (StartDate.HasValue && EndDate.HasValue)
                {
                    if (_agenda != null)
                    {
                        foreach (var agendaEntry in _agenda)
                        {
                            // An agenda key is a day offset from the start. For a three-day event,
                            // key 2 lands on the end date and is saved, while key 3 falls after
                            // the end and is deleted; negative keys fall before the start and are
                            // deleted too. Agenda days are left untouched when either date is
                            // missing.
                            var agendaEntryDate = StartDate.Value.AddDays(agendaEntry.Key);
                            if (agendaEntryDate >= StartDate.Value && agendaEntryDate.Date <= EndDate)
                            {
                                agendaEntry.Value.Save(currentUser);
                            }
                            else
                            {
                                agendaEntry.Value.Delete(currentUser);
                            }
                        }
                    }
                }
            }

            // OU permissions are compared with the original model's permissions, which count as
            // null when that model is not an ItemModel. Any difference rewrites the full
            // permission set.
            if (!ValueEquality.AreDictionariesEqual(Authorization.OrganisationUnitsPermissions, (_originalModel as ItemModel)?.Authorization.OrganisationUnitsPermissions))
            {
                BOItems.SaveItemOUPermissions(Id.Value, Authorization.OrganisationUnitsPermissions, currentUser.MandantId);
            }
        }

        /// <summary>
        /// Collects the base validation results first and then appends this event's own checks, so
        /// the caller receives every violation at once.
        /// </summary>
        public override IEnumerable<ValidationResult> Validate(ValidationContext validationContext, AppUser currentUser)
        {
            var result = new List<ValidationResult>(base.Validate(validationContext, currentUser));

            // Only a new virtual event may not start in the past; an existing one can still be
            // saved after its start.
            if (IsVirtual && Id == null && StartDate < DateTime.Now)
            {
                result.Add(new ValidationResult(currentUser.ResourceString("AdminTool.VirtualClassroom.Error.BookingInThePast")));
            }

            if ((CurrentWorkflow == BOTraining.WorkflowType.Push || CurrentWorkflow == BOTraining.WorkflowType.NotSet) && !IsMicroTraining)
            {
                // Under the push workflow, or when no workflow is set, a normal event needs at
                // least one seat in total across all mandators; the error is attached to the
                // max-participants field.
                if (Seats.Select(seat => seat.Value).Sum() == 0)
                {
                    result.Add(new ValidationResult(currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.MaxParticipantsMandatory"),
                                                    new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.Edit.Label.MaxParticipants") }));
                }
            }
            if (!IsMicroTraining && !IsClosed)
            {
                result.AddRange(ValidateSeatCounts(validationContext, currentUser, false));
            }
            // When either date is missing, the lifted comparison yields false, so no error is
            // added.
            if (CommonHelper.GetDate(LatestBookingDate) > StartDate)
            {
                result.Add(new ValidationResult(currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.CompareLatestBookingEndDate"),
                                                new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.LatestBookingDate") }));
            }
            if (CommonHelper.GetDate(LatestCancellation) > StartDate)
            {
                result.Add(new ValidationResult(currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.CustomLatestCancellation"),
                                                new[] { currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Label.LatestCancellation") }));
            }
            result.AddRange(ValidateMediaBooking(validationContext, currentUser));

            // Agenda checks run only when a protocol type is set, at least one agenda day exists
            // and the event is not closed.
            if (ProtocolType != null &&
                TrainingEventAgendas != null &&
                TrainingEventAgendas.Count > 0 &&
                !this.IsClosed)
            {
                if (ProtocolType.AgendaRequired)
                {
                    if (EndDate.HasValue && StartDate.HasValue)
                    {
                        // Completeness is checked only when the protocol requires an agenda and
                        // both dates are present; each day's own validation below runs regardless
                        // of that requirement.
                        if (!BOTrainingAgenda.IsCompleteAgenda((DateTime)StartDate, (DateTime)EndDate, this.TrainingEventAgendas.Values.ToList()))
                        {
                            result.Add(new ValidationResult(currentUser.ResourceString("AdminTool.Inhalt.Trainings.AdminTrainingEventEdit.Validation.AgendaRequired")));
                        }
                    }
                }
                foreach (var day in TrainingEventAgendas.Values)
                {
                    result.AddRange(day.Validate(this.ProtocolType, validationContext, currentUser.Mandator));
                }
            }

            return result;
        }

        #endregion
    }
}
