/*
 * Books and maintains a virtual classroom activity for a training event, and models the event's
 * agenda days and entries. SaveVirtualTrainingData gets the mandator's API from
 * VirtualClassRoomAPIFactory, books a new activity through AddActivity2VirtualClassroom or edits
 * the existing one, stores the master session code, replaces the registered trainers, and then
 * deletes and re-uploads attachments. Problems that stop the booking return a failed Result.
 * Problems with trainers or files are collected and returned as Ok(false, text), so the booking
 * stays in place. The nested agenda types track changes through AbstractModelBase, load entries
 * lazily, and give each entry a start time equal to the day's start plus the durations of the
 * entries before it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Linq;
using System.Text;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Model.AdminTool;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.VirtualClassRoom;
using Veldabex.Core;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    public partial class TrainingEventModel : ItemModel, ICloneable, IRelatedAuthorization, IAuthorized
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TrainingEventModel));

        /// <summary>
        /// Column name keys for the event's meeting flags, kept as static strings so callers can
        /// look up row values by them.
        /// </summary>
        public class Columns
        {
            public static readonly string IsMsTeams = "isMsTeams";
            public static readonly string IsHybrid = "isHybrid";
        }

        /// <summary>
        /// Pushes this event to the virtual classroom and updates GroupId, ActivityId,
        /// VirtualSessionCode, TrainersVirtualSessionCodes and the annotation node ids on the
        /// model. Setting forceNew books a new activity even when ids already exist, and saves and
        /// uploads every annotation again.
        /// </summary>
        public Result SaveVirtualTrainingData(AppUser user, bool forceNew = false)
        {
            // Nothing is sent for non-virtual or closed events, or for saved events that have
            // already started; each of these counts as success.
            if (!IsVirtual || IsClosed || (Id.HasValue && StartDate.Value < DateTime.Now)) return Result.Ok();
            // A date-only range is widened to a full day: if start and end are both midnight of
            // the same day, the end moves to midnight of the next day.
            if (StartDate.HasValue && EndDate.HasValue && StartDate.Equals(EndDate) &&
                    StartDate.Value.Hour == 0 && StartDate.Value.Minute == 0 && StartDate.Value.Second == 0)
                EndDate = EndDate.Value.AddDays(1);

            // Do not create/update virutal Training if setup is not done
            var virtualClassRoomAPI = VirtualClassRoomAPIFactory.CreateAPI(user.Mandator, user);
            // A null API means the virtual classroom is not set up for this mandator, so nothing
            // is booked.
            if (virtualClassRoomAPI == null)
                return Result.Fail(user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.Error"));

            // Null or non-numeric buffers and room size are sent as 0 because of the GetInt
            // default.
            IVirtualClassRoomActivity virtualClassRoomActivity = new VirtualClassRoomActivity
            {
                GroupID = GroupId,
                Title = GenerateBookingTitleWithPattern(user.Mandator),
                Start = StartDate,
                End = EndDate,
                StartBuffer = CommonHelper.GetInt(BufferBefore, 0),
                EndBuffer = CommonHelper.GetInt(BufferAfter, 0),
                RoomSize = CommonHelper.GetInt(RoomSize, 0)
            };

            bool success = false;
            // A new booking is needed when it is forced, when the event is unsaved, or when no
            // activity was booked yet. Otherwise the existing activity is edited.
            if (forceNew || !Id.HasValue || !ActivityId.HasValue)
            {
                // adding new booking
                var result = AddActivity2VirtualClassroom(user.Mandator, virtualClassRoomActivity, virtualClassRoomAPI);
                success = result.Success;
                // On success, AddActivity2VirtualClassroom has already written GroupId and
                // ActivityId onto the model.
                if (!success) return Result.Fail(result.Error);
            }
            else
            {
                virtualClassRoomActivity.ActivityID = ActivityId.ToString();

                // updating booking
                success = virtualClassRoomAPI.EditActivity(virtualClassRoomActivity);

                // virtual classroom seems to be already closed and/or all sessions are closed/passed.
                // but we check that in frontend first, so this should be a rare issue to be explained.
                if (!success && virtualClassRoomAPI.LastErrorCode == 506 && virtualClassRoomActivity.Start > DateTime.Now)
                {
                    // Error 506 on a future activity leads to a fresh booking. The chained
                    // assignment clears GroupId and ActivityId on the model and GroupID on the
                    // request. Because GroupId is null, AddActivity2VirtualClassroom then creates
                    // a new group before it adds the activity.
                    virtualClassRoomActivity.GroupID = GroupId = ActivityId = null;
                    virtualClassRoomActivity.ActivityID = null;

                    // try again but with a new booking
                    success = AddActivity2VirtualClassroom(user.Mandator, virtualClassRoomActivity, virtualClassRoomAPI).Success;
                }

                // A failed update is reported as an error.
                if (!success)
                {
                    // Error 501 is shown as the room-size message with no detail. Any other code
                    // shows the generic error followed by the API's LastError text.
                    var msg = string.Format("{0}\n{1}",
                            virtualClassRoomAPI.LastErrorCode == 501 ? user.Mandator.ResourceString("AdminTool.VirtualClassroom.Error.NoRoomSizeAvailable") : user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.Error"),
                            virtualClassRoomAPI.LastErrorCode != 501 ? virtualClassRoomAPI.LastError : string.Empty);
                    return Result.Fail(msg);
                }
            }

            // The session code of the session that does not have a trainer assigned yet is our "master" session code.
            // We still need to know it for instance to deliver a teaching situation link to the end user.
            if (success && string.IsNullOrEmpty(VirtualSessionCode))
            {
                // The schedule is looked up only when no session code is stored yet, so a code
                // saved earlier is kept across later edits.
                var scheduleForActivity = virtualClassRoomAPI.GetActivitySchedule(ActivityId.ToString());
                if (!string.IsNullOrEmpty(scheduleForActivity.SessionCode))
                    VirtualSessionCode = scheduleForActivity.SessionCode;
                else
                    return Result.Fail(string.Format("{0}\n{1}",
                        user.Mandator.ResourceString("AdminTool.VirtualClassroom.Error.NoSessionCodeCreated"),
                        virtualClassRoomAPI.LastErrorCode > 3 ? virtualClassRoomAPI.LastError : string.Empty));
            }

            // Collects problems that do not undo the booking. A non-empty builder turns the final
            // result into Ok(false, text) instead of a failure.
            var errorBuilder = new StringBuilder();

            // If no activity id exists at this point, the whole call fails with the no-booking
            // message.
            if (ActivityId.HasValue)
            {
                // Users with uuid "0" are left alone. Every other registered user is unregistered,
                // and the current trainer list is registered again below, so registration is fully
                // replaced rather than compared.
                var currentViteroTrainers = virtualClassRoomAPI.GetRegisteredUsers(ActivityId.ToString()).Where(it => it.uuid != "0");
                // Trainer ids whose user row cannot be loaded are dropped without an error
                // message.
                var currentVeldabexTrainers = Trainers.Select(it => new { trainer_id = it, userRow = BOUser.SelectUserDataRow(it) })
                                                     .Where(it => it.userRow != null)
                                                     .Select(it => new { it.trainer_id, trainerUserRow = it.userRow });

                foreach (var userId in currentViteroTrainers.Where(it => true).Select(it => it.userId))
                    virtualClassRoomAPI.UnregisterUser(ActivityId.ToString(), userId);

                foreach (var row in currentVeldabexTrainers.Where(it => true))
                {
                    // An empty stored classroom id means the trainer has no classroom account yet;
                    // one is created below before registration.
                    var userIdVitero = row.trainerUserRow.IsNull("vitero_id") ? string.Empty : row.trainerUserRow["vitero_id"].ToString();
                    // Builds the trainer's profile from the user row, turning null columns into
                    // empty strings, so the helpers get complete contact data.
                    var trainerUser = new UserModel { UserID = CommonHelper.GetInt(row.trainerUserRow["intUserCn"], 0) };
                    trainerUser.Logon = row.trainerUserRow.IsNull("descUserCn") ? string.Empty : row.trainerUserRow["descUserCn"].ToString();
                    trainerUser.FirstName = row.trainerUserRow.IsNull("Vorname") ? string.Empty : row.trainerUserRow["Vorname"].ToString();
                    trainerUser.LastName = row.trainerUserRow.IsNull("Nachname") ? string.Empty : row.trainerUserRow["Nachname"].ToString();
                    trainerUser.BusinessContact.EMail = row.trainerUserRow.IsNull("email") ? string.Empty : row.trainerUserRow["email"].ToString();
                    trainerUser.BusinessContact.Street = row.trainerUserRow.IsNull("streetname") ? string.Empty : row.trainerUserRow["streetname"].ToString();
                    trainerUser.BusinessContact.Number = row.trainerUserRow.IsNull("streetnumber") ? string.Empty : row.trainerUserRow["streetnumber"].ToString();
                    trainerUser.BusinessContact.Town = row.trainerUserRow.IsNull("town") ? string.Empty : row.trainerUserRow["town"].ToString();
                    trainerUser.BusinessContact.ZipCode = row.trainerUserRow.IsNull("zipcode") ? string.Empty : row.trainerUserRow["zipcode"].ToString();
                    var country = row.trainerUserRow.IsNull("country") ? null : row.trainerUserRow["country"].ToString();
                    // Non-blank country text must match a Country member name; otherwise
                    // Enum.Parse throws and the whole save stops.
                    trainerUser.BusinessContact.CountryValue = !String.IsNullOrWhiteSpace(country)
                        ? (BOUser.ContactData.Country?)Enum.Parse(typeof(BOUser.ContactData.Country), country)
                        : null;
                    trainerUser.BusinessContact.Phone = row.trainerUserRow.IsNull("phone") ? string.Empty : row.trainerUserRow["phone"].ToString();
                    trainerUser.BusinessContact.Mobile = row.trainerUserRow.IsNull("mobile") ? string.Empty : row.trainerUserRow["mobile"].ToString();
                    trainerUser.Company = row.trainerUserRow.IsNull("companyAD") ? string.Empty : row.trainerUserRow["companyAD"].ToString();
                    trainerUser.Title = row.trainerUserRow.IsNull("title") ? string.Empty : row.trainerUserRow["title"].ToString();
                    trainerUser.Language_Id = CommonHelper.GetInt(row.trainerUserRow["Language_ID"]);

                    // Create the virtual classroom user
                    if (string.IsNullOrEmpty(userIdVitero))
                    {
                        // If account creation fails, two messages are recorded and registration is
                        // skipped, because the classroom id stays empty.
                        var resultUserId = ViteroHelper.AddUserToVirtualClassRoom(virtualClassRoomAPI, trainerUser);
                        if (resultUserId.Failure)
                        {
                            errorBuilder.Append(
                                    string.Format(user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.ErrorCannotRegisterTrainer"),
                                                  string.Format("{0}, {1} ({2})", row.trainerUserRow["Nachname"].ToString(), row.trainerUserRow["Vorname"].ToString(), row.trainerUserRow["descUserCn"].ToString())) + "<br/>");
                            errorBuilder.Append(user.Mandator.ResourceString("AdminTool.Inhalt.Trainings.UserList.Message.NoVirtualClassroomUser") + "<br/>");
                        }
                        else
                        {
                            userIdVitero = resultUserId.Value;
                        }
                    }
                    if (!string.IsNullOrEmpty(userIdVitero))
                    {
                        // Register trainer to virutal Training
                        string trainerSessionCode = ViteroHelper.RegisterInVirtualClassRoom(trainerUser, virtualClassRoomAPI, userIdVitero, GroupId.ToString(), ActivityId.ToString(), isTrainer: true);
                        if (!String.IsNullOrEmpty(trainerSessionCode))
                        {
                            TrainersVirtualSessionCodes[row.trainer_id] = trainerSessionCode;
                        }
                        else
                        {
                            errorBuilder.Append(string.Format(user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.ErrorCannotRegisterTrainer"),
                                 string.Format("{0}, {1} ({2})", row.trainerUserRow["Nachname"].ToString(), row.trainerUserRow["Vorname"].ToString(), row.trainerUserRow["descUserCn"].ToString())));
                        }
                    }
                }
            }
            else return Result.Fail(user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.ErrorNoBooking"));

            // Delete all Annotations in the virtualClassroom
            if (Id.HasValue && !forceNew)
            {
                // Selects stored annotations for this event whose id is no longer in Annotations,
                // meaning the user removed them, so their uploaded files can be deleted from the
                // classroom.
                var annotations = BOAnnotations.GetAnnotations(user.Mandator, Id).AsEnumerable().Where(row => !Annotations.Select(a => a.Id).Contains((Guid)row["id"]));
                foreach (var annot in annotations)
                {
                    string fileName = null;
                    if (!annot.IsNull("file_id"))
                    {
                        string title;
                        string description;
                        // The file name is looked up only to label the error message if deletion
                        // fails.
                        BOFiles.SelectFile((Guid)annot["file_id"], out title, out fileName, out description);
                    }
                    // Rows without a node_id were never uploaded, so there is nothing to delete.
                    if (!annot.IsNull("node_id") && !virtualClassRoomAPI.DeleteFile((int)annot["node_id"]))
                    {
                        errorBuilder.Append(user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.ErrorAttachmentDelete") + ": " + fileName + Environment.NewLine);
                    }
                }
            }

            // Only these three types are uploaded. Other types still have their old classroom file
            // deleted below, but nothing new is uploaded for them.
            var typesToUpload = new List<BOAnnotations.AnnotationType>
                {
                    BOAnnotations.AnnotationType.Agenda,
                    BOAnnotations.AnnotationType.Presentation,
                    BOAnnotations.AnnotationType.Welcome
                };

            // delete and reupload all Attachment
            if (Annotations.Count > 0)
            {
                foreach (var annotation in Annotations)
                {
                    // When forced, each annotation gets an id if it lacks one and is saved, so
                    // SaveAnnotation below has a record to update with the new node id.
                    if (forceNew)
                    {
                        if (!annotation.Id.HasValue) annotation.Id = Guid.NewGuid();
                        annotation.Save(user);
                    }
                    // Files are re-sent for unsaved events, for changed files, or when forced.
                    // Unchanged annotations on existing events keep their current upload.
                    if ((!Id.HasValue || annotation.FileHasChanged) || forceNew)
                    {
                        // The old upload is removed first. A failed delete is recorded, but the
                        // new upload still goes ahead.
                        if (annotation.NodeId.HasValue && !virtualClassRoomAPI.DeleteFile(annotation.NodeId.Value))
                        {
                            errorBuilder.Append(user.Mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.ErrorAttachmentDelete") + ": " + annotation.FileName + Environment.NewLine);
                        }

                        if (!typesToUpload.Contains(annotation.AnnotationType))
                            continue;

                        if (annotation.FileId.HasValue)
                        {
                            string title = null;
                            string fileName = null;
                            byte[] content = null;
                            int contentSize = 0;

                            // A stored file with zero content size is skipped without any message.
                            BOFiles.SelectFile(annotation.FileId.Value, ref fileName, ref title, ref content, ref contentSize);
                            if (contentSize > 0)
                            {
                                // After this step FileName always equals the stored name, since
                                // the only case skipped is when the two already match.
                                if (!Id.HasValue || !(annotation.FileName == fileName) || forceNew)
                                {
                                    // neu setzen des Filenames für virtual classroom
                                    annotation.FileName = fileName;
                                }

                                // Uploads into the event's group, using the annotation type name
                                // as the category. A node id greater than 0 means the upload
                                // succeeded.
                                var nodeId = virtualClassRoomAPI.UploadFile(annotation.FileName, content, GroupId.ToString(), annotation.AnnotationType.ToString());

                                if (nodeId > 0)
                                {
                                    // The new node id is persisted so that a later save can delete
                                    // this exact upload.
                                    annotation.NodeId = nodeId;
                                    BOAnnotations.SaveAnnotation(user.UserId, user.Mandator.Id,
                                            annotation.Id.Value, annotation.Title,
                                            annotation.Description, annotation.FileId,
                                            annotation.AnnotationType, annotation.NodeId);
                                }
                                else errorBuilder.Append(string.Format(user.Mandator.ResourceString("AdminTool.VirtualClassroom.Error.UploadFile"), fileName, annotation.Title));
                            }
                        }
                    }
                }
            }

            if (errorBuilder.Length > 0)
                return Result.Ok(false, errorBuilder.ToString());

            return Result.Ok();
        }

        /// <summary>
        /// Books the activity on the model's group, creating a group first when GroupId is null,
        /// and writes GroupId and ActivityId back onto the model.
        /// </summary>
        private Result AddActivity2VirtualClassroom(Mandator mandator, IVirtualClassRoomActivity virtualClassRoomActivity, IVirtualClassRoomAPI virtualClassRoomAPI)
        {
            if (virtualClassRoomActivity == null)
                return Result.Fail(mandator.ResourceString("AdminTool.Kommunikation.AdminNetucate.Error"));

            // get the possible RoomSizes 
            if (!GroupId.HasValue)
            {
                // The title is HTML-encoded before the group request. The same request object is
                // then used for AddActivity, so the activity also gets the encoded title.
                virtualClassRoomActivity.Title = System.Web.HttpUtility.HtmlEncode(virtualClassRoomActivity.Title);

                // GetRoomSizes fills GroupID on the request through the ref parameter and returns
                // the available sizes. The group id is copied to the model straight away.
                var roomSizes = virtualClassRoomAPI.GetRoomSizes(ref virtualClassRoomActivity);
                GroupId = virtualClassRoomActivity.GroupID;

                // Convert.ToInt32 turns a null RoomSize into 0, so the booking fails unless 0 is
                // in the returned list.
                if (!roomSizes.Contains(Convert.ToInt32(RoomSize)))
                    return Result.Fail(mandator.ResourceString("AdminTool.VirtualClassroom.Error.NoRoomSizeAvailable"));
            }

            // add the activity to the virtual classroom
            if (virtualClassRoomAPI.AddActivity(ref virtualClassRoomActivity))
            {
                // The API returns the activity id as text, and it is stored on the model as an
                // int.
                ActivityId = Convert.ToInt32(virtualClassRoomActivity.ActivityID);
            }
            else
            {
                //kein Raum frei oder sonstiger fehler, es wird aus der LVL. keine Gruppe oder Aktivität angelegt
                var errorMsg = string.Format("{0}. {1}",
                    mandator.ResourceString("AdminTool.VirtualClassroom.Error.BookingNoPossible"),
                    virtualClassRoomAPI.LastErrorCode > 3 ? virtualClassRoomAPI.LastErrorCode == 501 ? mandator.ResourceString("AdminTool.VirtualClassroom.Error.BookingCollision") : virtualClassRoomAPI.LastError : string.Empty);

                // If the activity cannot be added, the group is deleted and GroupId is cleared, so
                // a retry starts from a new group. For error codes above 3 the message adds
                // detail: 501 maps to the collision text and other codes show LastError. If the
                // group cannot be deleted, the message is replaced, with code 151 mapped to its
                // own text.
                if (GroupId.HasValue)
                {
                    if (virtualClassRoomAPI.DeleteGroup(GroupId.Value))
                        GroupId = null;
                    else
                        errorMsg = string.Format("{0}. {1}",
                            mandator.ResourceString("AdminTool.VirtualClassroom.Error.BookingNoPossible"),
                            virtualClassRoomAPI.LastErrorCode > 3 ? virtualClassRoomAPI.LastErrorCode == 151 ? mandator.ResourceString("AdminTool.VirtualClassroom.Error.CannotDeleteVirtualGroup") : virtualClassRoomAPI.LastError : string.Empty);
                }

                return Result.Fail(errorMsg);
            }

            return Result.Ok();
        }

        /// <summary>
        /// Builds the booking title from the mandator's pattern by replacing {title}, {startdate},
        /// {starttime}, {enddate} and {endtime}; dates and times use the current culture's short
        /// formats. For example, the pattern "{title} - {starttime}" with an empty TitleForLearners
        /// and Title "Sales" gives "Sales - " followed by the start time.
        /// </summary>
        private string GenerateBookingTitleWithPattern(Mandator mandator)
        {
            var title = string.Empty;
            // With a pattern set, StartDate and EndDate must both have values, or .Value throws.
            if (!string.IsNullOrEmpty(mandator.AutoBookingTitlePattern))
                title = mandator.AutoBookingTitlePattern.Replace("{title}", string.IsNullOrEmpty(TitleForLearners) ? Title : TitleForLearners)
                                                        .Replace("{startdate}", StartDate.Value.ToShortDateString()).Replace("{starttime}", StartDate.Value.ToShortTimeString())
                                                        .Replace("{enddate}", EndDate.Value.ToShortDateString()).Replace("{endtime}", EndDate.Value.ToShortTimeString());

            // If the pattern is missing or produces only whitespace, the learner title is used, or
            // Title when the learner title is empty.
            if (string.IsNullOrWhiteSpace(title))
                title = string.IsNullOrEmpty(TitleForLearners) ? Title : TitleForLearners;

            return title;
        }


        /// <summary>
        /// One agenda day of a training event. Its entries are keyed by their GridIdentifier, and
        /// their start times are derived from the day's StartTime.
        /// </summary>
        [Serializable]
        public class TrainingEventAgendaDay : AbstractModelBase<Guid>
        {
            private Guid _training_id;
            private bool _active;
            private int _orderId;
            private TimeSpan? _startTime;
            private Dictionary<Guid, TrainingEventAgendaEntry> _agendaItems;
            private bool _loaded;

            /// <summary>
            /// New days start inactive, and inactive days without an Id are never saved.
            /// </summary>
            public TrainingEventAgendaDay(int orderId)
            {
                _orderId = orderId;
                _active = false;
            }

            /// <summary>
            /// A day counts as changed when the base reports a change, when it has no Id, or when
            /// any loaded entry is new or changed. Because Agenda leaves out removed entries, a
            /// single removed entry makes the two counts differ and also counts as a change.
            /// </summary>
            public override bool HasChanged
            {
                get
                {
                    if (base.HasChanged || !Id.HasValue)
                        return true;

                    if (_agendaItems != null)
                    {
                        if (_agendaItems.Count != this.Agenda.Count)
                            return true;

                        foreach (var entry in _agendaItems.Values)
                        {
                            if (entry.HasChanged || (!entry.Id.HasValue))
                                return true;
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// ResetChanges clears the change flag raised by the TrainingId setter. HasChanged
            /// still reports true until the day has an Id.
            /// </summary>
            public TrainingEventAgendaDay(Guid training_id, int orderId)
                : this(orderId)
            {
                this.TrainingId = training_id;
                this.ResetChanges();
            }

            /// <summary>
            /// Like the other setters, this one calls ChangeDetected only when the value actually
            /// differs.
            /// </summary>
            public int OrderId
            {
                get { return _orderId; }
                set
                {
                    if (_orderId != value)
                        this.ChangeDetected();

                    _orderId = value;
                }
            }

            public Guid TrainingId
            {
                get { return _training_id; }
                set
                {
                    if (_training_id != value)
                        this.ChangeDetected();

                    _training_id = value;
                }
            }

            public bool IsActive
            {
                get { return _active; }
                set
                {
                    if (_active != value)
                        this.ChangeDetected();

                    _active = value;
                }
            }

            /// <summary>
            /// The cached entries must already exist, for example by reading Agenda first. The new
            /// entry's start is the day's start plus the durations of all cached entries, removed
            /// ones included. For example, a 09:00 start with entries of 45 and 90 minutes gives
            /// 11:15. Its duration is then reset to the mandator's default.
            /// </summary>
            public void AddEntry(TrainingEventAgendaEntry newEntry, Mandator mandator)
            {
                // A default start time filled in here does not go through the setter, so it does
                // not raise ChangeDetected.
                if (!_startTime.HasValue)
                    _startTime = mandator.TrainingAgendaDayDefaultStartTime;

                TimeSpan startTime = _startTime.Value;
                foreach (var entry in _agendaItems.Values)
                {
                    startTime = startTime.Add(TimeSpan.FromMinutes(entry.Duration));
                }

                newEntry.StartTime = startTime;

                newEntry.Duration = mandator.TrainingAgendaDefaultDuration;
                newEntry.OrderId = this.Agenda.Count + 1;


                // Dictionary.Add throws if the same entry instance is added twice, because its
                // GridIdentifier key is fixed for the instance's lifetime.
                _agendaItems.Add(newEntry.GridIdentifier,
                        newEntry);
            }

            /// <summary>
            /// Replaces the entry with the same GridIdentifier, or inserts it if it is not there; a
            /// null entry is ignored.
            /// </summary>
            public void UpdateEntry(TrainingEventAgendaEntry entry)
            {
                if (entry != null)
                    _agendaItems[entry.GridIdentifier] = entry;
            }

            /// <summary>
            /// The setter ignores null, so once a start time is set it cannot be cleared through
            /// this property.
            /// </summary>
            public TimeSpan? StartTime
            {
                get { return _startTime; }
                set
                {
                    if (value.HasValue)
                    {
                        if (_startTime != value)
                            this.ChangeDetected();

                        _startTime = value;
                    }
                }
            }

            /// <summary>
            /// Returns a new dictionary on each read, holding only entries that are not removed,
            /// sorted by OrderId. Adding or removing keys in it does not change the cache, but the
            /// entry objects are shared.
            /// </summary>
            public Dictionary<Guid, TrainingEventAgendaEntry> Agenda
            {
                get
                {
                    if (_agendaItems == null)
                    {
                        _agendaItems = new Dictionary<Guid, TrainingEventAgendaEntry>();
                        // Entries are loaded from the database only once and only for saved days.
                        // New days get an empty cache.
                        if (this.Id.HasValue && !_loaded)
                        {
                            List<TrainingEventAgendaEntry> entries = BOTrainingAgendaDay.SelectAgendaDayEntries(this.Id.Value);
                            if (entries != null)
                            {
                                // A saved day with stored entries must have a StartTime; each
                                // entry's start is then recomputed as the running sum of the
                                // durations before it.
                                var entryStartTime = this.StartTime.Value;
                                foreach (var entry in entries)
                                {
                                    entry.StartTime = entryStartTime;
                                    _agendaItems[entry.GridIdentifier] = entry;

                                    entryStartTime = entryStartTime.Add(TimeSpan.FromMinutes(entry.Duration));
                                }
                            }
                        }

                        _loaded = true;
                    }

                    return _agendaItems.Where(x => !x.Value.Removed).OrderBy(x => x.Value.OrderId).ToDictionary(x => x.Value.GridIdentifier, x => x.Value);
                }
            }

            /// <summary>
            /// Drops the cached entry dictionary, so the next read of Agenda creates a new one.
            /// </summary>
            protected override void LoadDataFromDatabase(AppUser currentUser)
            {
                _agendaItems = null;
            }

            /// <summary>
            /// Days that were never saved have nothing to delete.
            /// </summary>
            internal void Delete(AppUser currentUser)
            {
                if (Id.HasValue)
                    BOTrainingAgendaDay.Delete(Id.Value, currentUser.UserId);
            }

            /// <summary>
            /// Only saved or active days are written. Each cached entry, removed ones included, is
            /// then saved under the day's Id, which is assumed to exist once the day itself is
            /// saved.
            /// </summary>
            protected override void SaveDataToDatabase(AppUser currentUser)
            {
                if (this.Id.HasValue || this.IsActive)
                {
                    BOTrainingAgendaDay.Save(this, currentUser.UserId);

                    foreach (var entry in _agendaItems.Values)
                    {
                        entry.AgendaId = this.Id.Value;

                        // New entries have their change flag cleared by the constructor, so the
                        // flag is raised here to make sure Save writes them.
                        if (!entry.Id.HasValue)
                            entry.TrackChanges();

                        entry.Save(currentUser);
                    }
                }
            }


            /// <summary>
            /// Returns no errors for inactive days. Otherwise it stops at the first entry that
            /// reports errors, so only that entry's errors are returned.
            /// </summary>
            public IEnumerable<ValidationResult> Validate(ProtocolTypeModel protocol, ValidationContext validationContext, Mandator mandator)
            {
                var errors = new List<ValidationResult>();

                if (!IsActive)
                    return errors;

                if (this.Agenda != null && this.Agenda.Count > 0)
                {
                    foreach (var entry in this.Agenda.Values)
                    {
                        errors.AddRange(entry.Validate(protocol, validationContext, mandator));

                        if (errors.Count > 0)
                            break;
                    }
                }

                return errors;
            }
        }

        [Serializable]
        public partial class TrainingEventAgendaEntry : AbstractModelBase<Guid>
        {
            public const float DURATION_UNIT = 45;

            private AgendaType _type;
            private TimeSpan _startTime;
            private int _duration;
            private string _topic;
            private Guid? _topic_id;
            private string _content;
            private Guid? _content_id;
            private string _target;
            private string _competence;
            private string _method;
            private string _media;
            private bool _isScoreable;
            private float _courseUnits;
            private int _orderId;
            private Guid _agendaId;
            private bool _removed;


            /// <summary>
            /// Per-instance key used by the day's dictionaries, separate from the database Id so
            /// that unsaved entries can be keyed too. A newly created instance of the same entry
            /// gets a different key.
            /// </summary>
            private Guid _tempId = Guid.NewGuid();

            /// <summary>
            /// New entries start at 45 minutes with no Id and no change flag. SaveDataToDatabase
            /// raises the flag before saving them.
            /// </summary>
            public TrainingEventAgendaEntry(AgendaType type)
            {
                _duration = 45;
                _type = type;

                base.Id = null;
                this.ResetChanges();
            }

            public void TrackChanges()
            {
                this.ChangeDetected();
            }



            /// <summary>
            /// Set by the day during its save, without change tracking.
            /// </summary>
            public Guid AgendaId
            {
                get { return _agendaId; }
                set { _agendaId = value; }
            }

            public Guid GridIdentifier
            {
                get { return _tempId; }
            }
        }
    }
}
