/*
 * Loads a training event for the admin tool and exposes the loaded values as properties.
 * LoadDataFromDatabase runs the base item load, then reads the event row (a specific version when
 * Version is set) and its title row, then separate tables for trainers, hotels, rooms, media,
 * seats, contact persons and the agenda. Each of the trainer, hotel, room and media lists gets a
 * separate copy in its matching _original field right after it is filled. Several setters call
 * ChangeDetected only when the new value differs, and the Id setter pushes a new id into every
 * agenda day.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authorization;
using static Veldabex.BizObjects.BOTraining;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{

    public partial class TrainingEventModel : ItemModel, ICloneable, IRelatedAuthorization, IAuthorized
    {
        #region data members

        /// <summary>
        /// Starts at 08:00, but LoadDataFromDatabase overwrites it from the mandator before the Id
        /// check, so an event without an Id also gets the mandator's start time.
        /// </summary>
        private TimeSpan _trainingAgendaDayDefaultStartTime = new TimeSpan(8, 0, 0);

        /// <summary>
        /// Stays 0 for a model that is never loaded; a NULL autoReleaseWeeks column makes the load
        /// assign null to AutoReleaseWeeks instead.
        /// </summary>
        private int? _autoReleaseWeeks = 0;
        private List<Guid> _trainers = new List<Guid>();
        private List<Guid> _originalTrainers = new List<Guid>();
        /// <summary>
        /// Keyed by trainer id; the load adds an entry only for trainer rows whose
        /// virtualSessionCode is not NULL.
        /// </summary>
        private Dictionary<Guid, string> _trainersVirtualSessionCodes = new();

        /// <summary>
        /// The load appends each trainer name here, separated by ", ".
        /// </summary>
        private string _trainersNames = string.Empty;
        private string _hintsForParticipants = string.Empty;
        private string _organizationalInfo = string.Empty;
        private string _participants = string.Empty;

        private string _externalLink = string.Empty;
        private string _externalLinkLabel = string.Empty;

        private List<Guid> _hotels = new List<Guid>();
        private List<Guid> _originalHotels = new List<Guid>();

        private List<Guid> _rooms = new List<Guid>();
        private List<Guid> _originalRooms = new List<Guid>();

        /// <summary>
        /// Maps a media id to its quantity; the load fills it from the media table, with a NULL
        /// quantity read as 0.
        /// </summary>
        private Dictionary<Guid, int> _media = new Dictionary<Guid, int>();
        private Dictionary<Guid, int> _originalMedia = new Dictionary<Guid, int>();

        private Dictionary<Guid, int> _originalSeats = new Dictionary<Guid, int>();
        private Dictionary<Guid, int> _seats = new Dictionary<Guid, int>();

        private bool _inheritEducationTime = true;

        private string _vistualSessionCode = string.Empty;
        /// <summary>
        /// Color.Empty means no calendar color is stored for the event.
        /// </summary>
        private Color _calendarColor = Color.Empty;

        /// <summary>
        /// Maps a user id to that contact person's full name as returned by the query.
        /// </summary>
        private Dictionary<int, string> _contactPersons = new Dictionary<int, string>();
        private Dictionary<int, string> _originalContactPersons = new Dictionary<int, string>();

        private BookingStatus _trainingStatusCode = BookingStatus.S10_NO_BOOKINGS;

        private Dictionary<int, TrainingEventAgendaDay> _agenda = new Dictionary<int, TrainingEventAgendaDay>();

        #endregion data members

        #region constructor

        /// <summary>
        /// Both constructors mark the item as a presence training that does not expire.
        /// </summary>
        public TrainingEventModel()
            : base()
        {
            ItemType = ItemType.Presencetraining;
            ItemTypeIsExpirable = false;
        }

        public override Guid? Id
        {
            get => base.Id;
            set
            {
                base.Id = value;

                // A null Id leaves the agenda days untouched, so days keep their previous
                // TrainingId until a real id is assigned.
                if (value.HasValue && TrainingEventAgendas is not null && TrainingEventAgendas.Count > 0)
                {
                    foreach (TrainingEventAgendaDay taed in TrainingEventAgendas.Values)
                    {
                        taed.TrainingId = value.Value;
                    }
                }
            }
        }

        /// <summary>
        /// The version passed here becomes Version, which makes LoadDataFromDatabase select that
        /// version of the event row.
        /// </summary>
        public TrainingEventModel(int version)
            : base(version)
        {
            ItemType = ItemType.Presencetraining;
            ItemTypeIsExpirable = false;
        }

        #endregion constructor

        #region base implementation

        /// <summary>
        /// The base load runs first, and without an Id nothing event-specific is read, so a new
        /// event keeps the field defaults.
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            _trainingAgendaDayDefaultStartTime = currentUser.Mandator.TrainingAgendaDayDefaultStartTime;

            base.LoadDataFromDatabase(currentUser);

            if (Id == null)
            {
                return;
            }

            DataRow r = Version is not null
                            ? BOTraining.Select(currentUser.Mandator.Id, Id.Value, Version.Value)
                            : BOTraining.Select(currentUser.Mandator.Id, Id.Value);
            // When no row matches, no properties or related collections are loaded.
            if (r != null)
            {
                // A NULL isMicroTraining is read as false; only the value 1 gives true.
                IsMicroTraining = !r.IsNull("isMicroTraining") && Convert.ToInt32(r["isMicroTraining"]) == 1;
                TrainingTitleID = (Guid)r["trainingTitle_id"];

                // load the related title properties
                if (GetRelatedGlobalRight(currentUser) == Right.None && Version is null)
                {
                    // Taken only when the user has no global right on the related item and no
                    // specific version is loaded.
                    TakeAuthorizationOfRelatedItem(currentUser);
                }

                // The title row supplies the workflow and, further down, the title's education
                // time.
                DataRow t = BOTraining.SelectTitle(TrainingTitleID);
                CurrentWorkflow = (WorkflowType)t["workflow"];

                // Nullable columns follow one pattern: NULL becomes null, otherwise the value is
                // cast to the nullable type.
                MaxWaitList = r.IsNull("maxWaitList") ? null : (int?)r["maxWaitList"];

                StartDate = CommonHelper.GetDate(r["startDate"]);
                EndDate = CommonHelper.GetDate(r["endDate"]);
                Location = r["location"].ToString();
                BufferBefore = CommonHelper.GetInt(r["bufferBefore"]);
                BufferAfter = CommonHelper.GetInt(r["bufferAfter"]);
                RoomSize = CommonHelper.GetInt(r["roomSize"]);
                VirtualSessionCode = r.IsNull("virtualSessionCode") ? null : r["virtualSessionCode"].ToString();
                ActivityId = r.IsNull("activity_id") ? null : (int?)r["activity_id"];
                GroupId = r.IsNull("group_id") ? null : (int?)r["group_id"];
                IsMsTeams = CommonHelper.GetBool(r[TrainingEventModel.Columns.IsMsTeams], false);
                IsHybrid = CommonHelper.GetBool(r[TrainingEventModel.Columns.IsHybrid], false);
                IsVirtual = Convert.ToBoolean(r["isVirtual"]);
                CourseUnits = r["courseunits"].ToString();
                DurationMinutes = CommonHelper.GetInt(r["durationMinutes"]);
                EducationTime = Convert.ToInt32(r["educationTime"]);
                LearningTypeId = r["learningType_id"] as int?;
                LearningContent = r["learningContent"] as string;
                AutoInvitationWeeks = CommonHelper.GetInt(r["autoInvitationWeeks"]);
                EmailReminderHours = CommonHelper.GetInt(r["emailReminderHours"]);
                TrainerInfo = r["trainerInfo"] as string;

                // A NULL column falls back to 0, so only a stored 1 enables the restriction.
                _onlyQualifiedTrainersAllowed = CommonHelper.GetInt(r["onlyQualifiedTrainersAllowed"], 0) == 1;
                CertificateId = CommonHelper.GetGuidNullable(r["certificate_id"]);

                // The inheritCreditPoints column drives InheritEducationTime, and the title's
                // educationTime is stored next to it.
                InheritEducationTime = Convert.ToBoolean(r["inheritCreditPoints"]);
                EducationTimeFromTitle = Convert.ToInt32(t["educationTime"]);

                // These dates are turned into strings through the current user rather than read as
                // raw values.
                LatestCancellation = currentUser.GetDateTimeString(r, "latestCancellation");
                LatestBookingDate = currentUser.GetDateTimeString(r, "LatestBookingDate");
                VisibleUntil = currentUser.GetDateTimeString(r, "visibleUntil");
                MailAddresses = r["notificationMailAddresses"].ToString();
                AutoReleaseWeeks = r.IsNull("autoReleaseWeeks") ? null : (int?)r["autoReleaseWeeks"];

                ExpectationMandatory = Convert.ToInt32(r["expectationMandatory"]) == 1;
                ShowInAppointmentsCalendar = Convert.ToInt32(r["showInAppointments"]) == 1;
                ShowAppointmentInEducationCard = Convert.ToInt32(r["isVisibleInEducationCard"]) == 1;
                IsPublished = Convert.ToInt32(r["isPublished"]) == 1;
                IsArchived = Convert.ToInt32(r["isArchived"]) == 1;
                _isCancelled = Convert.ToInt32(r["IsCancelled"]) == 1;

                MinParticipants = r.IsNull("minParticipants") ? null : (int?)r["minParticipants"];

                IsHiddenFromLearners = Convert.ToInt32(r["isHiddenFromLearners"]) == 1;
                // A NULL isClosed is read as false.
                _isClosed = !r.IsNull("isClosed") && Convert.ToInt32(r["isClosed"]) == 1;

                // Unlike the hint and info texts below, which become null, missing external link
                // values become empty strings.
                _externalLink = r.IsNull("externalLink") ? string.Empty : r["externalLink"].ToString();
                _externalLinkLabel = r.IsNull("externalLinkLabel") ? string.Empty : r["externalLinkLabel"].ToString();

                TrainingLocationID = r.IsNull("trainingLocation_id") ? null : (Guid?)r["trainingLocation_id"];
                MainFocusId = r.IsNull("mainFocus_id") ? null : (Guid?)r["mainFocus_id"];
                _organizer_id = r.IsNull("organizer_id") ? null : (Guid?)(r["organizer_id"]);
                _createdByMandator = CommonHelper.GetGuid(r["mandator_id"]);
                _hasRoomBookings = CommonHelper.GetBool(r["hasRoomBookings"], false);
                // The column holds a packed ARGB integer; for example -65536 (0xFFFF0000) gives
                // opaque red.
                _calendarColor = r.IsNull("calendarColor")
                                     ? Color.Empty : Color.FromArgb((int)r["calendarColor"]);
                IsWaitingListAutomaticallyAdvanced = CommonHelper.GetBool(r["isWaitingListAutomaticallyAdvanced"], false);

                HintsForParticipants = r["hintsForParticipants"] == DBNull.Value ? null : r["hintsForParticipants"].ToString();
                OrganizationalInfo = r["organizationalInfo"] == DBNull.Value ? null : r["organizationalInfo"].ToString();
                Participants = r["participants"] == DBNull.Value ? null : r["participants"].ToString();

                _bookedUserCount = CommonHelper.GetInt(r["bookedUserCount"], 0);
                _bookedAllMandatorsUserCount = CommonHelper.GetInt(r["bookedAllMandatorsUserCount"], 0);

                // The stored status code is kept as text in the row and parsed here into a
                // BookingStatus.
                _trainingStatusCode = BOTraining.ParseBookingStatus(r["trainingStatusCode"].ToString());

                _multiAssignment = CommonHelper.GetBool(r["multiAssignment"], false);

                _hasOvernightInformation = CommonHelper.GetBool(r["hasOvernightInformation"], false);

                // read the trainers...
                DataTable t1 = BOTrainers.SelectForTraining(Id.Value, null, null);
                Trainers.Clear();
                foreach (DataRow trainer in t1.Rows)
                {
                    Trainers.Add((Guid)trainer["id"]);

                    // For a deleted trainer the fetched row's name is replaced with the anonymised
                    // name and an empty last name, so the joined name below shows no real name.
                    if (!trainer.IsNull("deleted"))
                    {
                        trainer["firstname"] = currentUser.AnonymisedUserName();
                        trainer["lastname"] = string.Empty;
                    }

                    // For a first name of "X" and an empty last name, "X " is trimmed to "X"; a
                    // second trainer "Y Z" turns the list into "X, Y Z".
                    string name = trainer["firstName"] + " " + trainer["lastName"];
                    if (string.IsNullOrEmpty(_trainersNames))
                    {
                        _trainersNames = name.Trim();
                    }
                    else
                    {
                        _trainersNames = _trainersNames + ", " + name.Trim();
                    }

                    if (!trainer.IsNull("virtualSessionCode"))
                    {
                        _trainersVirtualSessionCodes[(Guid)trainer["id"]] = trainer["virtualSessionCode"].ToString();
                    }
                }

                // A separate list, so later edits to Trainers do not change this loaded copy.
                _originalTrainers = new List<Guid>(Trainers);

                DataTable t2 = BOHotels.GetHotelsForTrainingEvent(Id.Value);
                Hotels.Clear();
                foreach (DataRow h in t2.Rows)
                {
                    Hotels.Add((Guid)h["hotel_id"]);
                }

                // Same separate copy for hotels as for trainers.
                _originalHotels = new List<Guid>(Hotels);

                LoadAnnotations(currentUser);

                DataTable t3 = BOTrainingLocations.GetRoomsForTraining(Id.Value);
                Rooms.Clear();
                Rooms.AddRange(t3.AsEnumerable().Select(room => room.Field<Guid>("room_id")));

                // Separate copy of the room ids just read.
                _originalRooms = new List<Guid>(Rooms);

                DataTable t4 = BOTrainingLocations.GetMediaForItem(Id.Value);
                Media.Clear();
                foreach (DataRow m in t4.Rows)
                {
                    Guid relatedId = (Guid)m["media_id"];
                    int quantity = CommonHelper.GetInt(m["quantity"], 0);
                    // Dictionary.Add throws ArgumentException if a media_id appears twice in the
                    // result.
                    Media.Add(relatedId, quantity);
                }

                // Copy of the loaded media quantities, independent of later edits to Media.
                _originalMedia = new Dictionary<Guid, int>(Media);

                // Runs after the media are loaded and is passed the current user.
                UpdateSeats(currentUser);

                DataTable t5 = BOTraining.GetContactPersons(Id.Value);

                _contactPersons.Clear();

                // A null table is tolerated and leaves the contact persons empty.
                if (t5 != null)
                {
                    foreach (DataRow cp in t5.Rows)
                    {
                        // Dictionary.Add throws ArgumentException on a repeated user_id.
                        _contactPersons.Add((int)cp["user_id"], cp["fullName"].ToString());
                    }
                }

                // Loaded last, after all other related data of the event.
                LoadTrainingEventAgenda();
            }
        }

        #endregion

        #region additional properties required by administration

        /// <summary>
        /// Gets the title of the training location of the training event.
        /// </summary>
        public string TrainingLocationTitle
        {
            // Queries the training location on every get; returns an empty string when there is no
            // location id or no matching row.
            get
            {
                if (TrainingLocationID.HasValue)
                {
                    var location = BOTrainingLocations.GetTrainingLocation(TrainingLocationID.Value);
                    if (location != null)
                    {
                        return location["title"].ToString();
                    }
                }

                return string.Empty;
            }
        }

        public Guid? MainFocusId
        {
            get => _mainFocus_id;
            set
            {
                // ChangeDetected is called before the field changes and only when the value really
                // differs; setting the same id again records nothing.
                if (_mainFocus_id != value)
                {
                    ChangeDetected();

                    _mainFocus_id = value;
                }
            }
        }

        public bool HasRoomBookings
        {
            // The setter assigns directly and does not call ChangeDetected.
            get => _hasRoomBookings;
            set => _hasRoomBookings = value;
        }

        public Guid? OrganizerId
        {
            get => _organizer_id;
            set
            {
                // Same pattern as MainFocusId: ChangeDetected runs only for a different value,
                // before the assignment.
                if (_organizer_id != value)
                {
                    ChangeDetected();

                    _organizer_id = value;
                }
            }
        }

        /// <summary>
        /// Read-only; its value comes only from the load.
        /// </summary>
        public Color CalendarColor => _calendarColor;

        public bool Deleted
        {
            // Plain flag without change tracking.
            get => _deleted;
            set => _deleted = value;
        }

        /// <summary>
        /// Gets a value that indicates the number of bookings of users of the current mandant.
        /// </summary>
        public int BookedUserCount => _bookedUserCount;

        /// <summary>
        /// Gets a value that indicates the number of bookings of users of the current mandant as well as subordinate mandants.
        /// </summary>
        public int BookedAllMandatorsUserCount => _bookedAllMandatorsUserCount;

        public bool MultiAssignment
        {
            // Read-only; set from the multiAssignment column during the load, false when the
            // column is NULL.
            get
            {
                return _multiAssignment;
            }
        }

        public Dictionary<int, string> ContactPersons
        {
            get
            {
                return _contactPersons;
            }
            set
            {
                // Compares dictionary references, so adding to the existing dictionary records no
                // change, while assigning a new dictionary always does, even with equal content.
                if (_contactPersons != value)
                {
                    ChangeDetected();

                    _contactPersons = value;
                }
            }
        }

        public BookingStatus Status
        {
            // Read-only status parsed during the load; an unloaded model reports S10_NO_BOOKINGS.
            get
            {
                return _trainingStatusCode;
            }
        }

        /// <summary>
        /// Value that indicates if there are overnight stays for the training.
        /// </summary>
        public bool HasOvernightInformation
        {
            // The setter assigns directly and does not call ChangeDetected.
            get => _hasOvernightInformation;
            set => _hasOvernightInformation = value;
        }

        #endregion
    }
}
