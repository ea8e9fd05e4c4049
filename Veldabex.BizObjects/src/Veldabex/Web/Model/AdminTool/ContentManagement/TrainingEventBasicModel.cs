using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using Veldabex.BizObjects;
using WELRODOR.Utils;
using System.Linq;
using System.Drawing;
using Veldabex.BizObjects.Comparers;
using Veldabex.Core.Enums;
using Veldabex.Core;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// Represents a basic model object that revrives informations on a training event id.
    /// </summary>
    [Serializable]
    public class TrainingEventBasicModel : ItemModel, ICloneable
    {
        #region BasicDataRelatedMembers

        /// <summary>
        /// This field starts at 0 rather than null, so a model that has not been loaded reports
        /// zero weeks.
        /// </summary>
        private int? _autoReleaseWeeks = 0;
        private int _sortOrder = 0;

        private bool _isMicroTraining = false;
        private bool _isVirtual = false;
        private bool _inheritCreditPoints = true;

        private int? _activityID = null;
        private int? _groupID = null;

        private int? _bufferBefore = null;
        private int? _bufferAfter = null;
        private int? _roomSize = null;

        private Guid _trainingTitleID;
        private BOTraining.WorkflowType _currentWorkflow;

        private string _location;
        private string _virtualSessionCode = string.Empty;
        private string _courseUnits;
        private int? _durationMinutes = null;
        private int _availableEducationTimeFromTitle;
        private int? _maxWaitList = null;
        private string _participants = string.Empty;

        private bool _expectationMandatory = false;
        private bool _showInAppointmentsCalendar;
        private bool _showAppointmentInEducationCard;
        private bool _isPublished;
        private bool _isArchived;
        private bool _isMsTeams;
        private bool _isHybrid;
        public bool _isCancelled;
        private bool _isHiddenFromLearners;
        private bool _isClosed;

        private DateTime? _startDate = null;
        private DateTime? _endDate = null;
        private DateTime? _latestBookingDate = null;
        private DateTime? _latestCancellation = null;
        private DateTime? _visibleUntil = null;

        private string _mailAddresses;
        private int? _autoInvitationWeeks;
        private int? _emailReminderHours;

        private Color _calendarColor = Color.Empty;

        private Guid? _trainingLocation_id;
        private Guid? _organizer_id;

        private Dictionary<Guid, int> _seats = new Dictionary<Guid, int>();

        private List<Guid> _rooms = new List<Guid>();

        private int _trainingFreeWaitlistSeats = -1;
        private string _externalLink = string.Empty;
        private string _externalLinkLabel = string.Empty;

        /// <summary>
        /// The sort order of this item in regard to the other titles.
        /// </summary>
        public int SortOrder
        {
            get { return _sortOrder; }
        }

        /// <summary>
        /// Flag indicating if the training is of type micro training.
        /// </summary>
        public virtual bool IsMicroTraining
        {
            get { return _isMicroTraining; }
        }

        /// <summary>
        /// Flag indicating if the training is virtual.
        /// </summary>
        public bool IsVirtual
        {
            get { return this._isVirtual; }
        }

        /// <summary>
        /// Flag indicating if the training takes place in MS Teams.
        /// </summary>
        public bool IsMsTeams
        {
            get { return this._isMsTeams; }
        }

        /// <summary>
        /// Flag indicating if the training is hybrid.
        /// </summary>
        public bool IsHybrid
        {
            get { return _isHybrid; }
        }

        /// <summary>
        /// The indicator referencing the child objecttype for microtraining trainings (only activityID of DailyGrid).
        /// </summary>
        public int? ActivityId
        {
            get { return _activityID; }
        }

        /// <summary>
        /// The indicator referencing the child objecttype for microtraining trainings (only groupID of DailyGrid).
        /// </summary>
        public int? GroupId
        {
            get { return _groupID; }
        }

        /// <summary>
        /// The buffer before the training in minutes.
        /// </summary>
        public int? BufferBefore
        {
            get { return _bufferBefore; }
        }

        /// <summary>
        /// The buffer after the training in minutes.
        /// </summary>
        public int? BufferAfter
        {
            get { return _bufferAfter; }
        }

        /// <summary>
        /// The needed room size for the training.
        /// </summary>
        public int? RoomSize
        {
            get { return _roomSize; }
        }

        /// <summary>
        /// The id of the training title.
        /// </summary>
        public Guid TrainingTitleID
        {
            get { return _trainingTitleID; }
        }

        /// <summary>
        /// The current workflow of the training event.
        /// </summary>
        public BOTraining.WorkflowType CurrentWorkflow
        {
            get { return _currentWorkflow; }
        }

        /// <summary>
        /// The location where the training event takes place. The data comes from the selected room.
        /// </summary>
        public string Location
        {
            get { return _location; }
        }

        /// <summary>
        /// The course units from the training title to receive status points.
        /// </summary>
        public string CourseUnits
        {
            get { return _courseUnits; }
        }

        /// <summary>
        /// The duration in minutes of the training title item.
        /// </summary>
        public int? DurationMinutes
        {
            set
            {
                // ChangeDetected runs only when the value differs, so assigning the same value
                // leaves HasChanged untouched.
                if (_durationMinutes != value)
                {
                    this.ChangeDetected();
                    this._durationMinutes = value;
                }
            }
            get { return _durationMinutes; }
        }

        /// <summary>
        /// The available education time value from the title item.
        /// </summary>
        public int AvailableEducationTimeFromTitle
        {
            get { return _availableEducationTimeFromTitle; }
        }

        /// <summary>
        /// The maximum wait list size apart from the inferred value (seats available).
        /// </summary>
        public virtual int? MaxWaitList
        {
            get { return _maxWaitList; }
        }

        /// <summary>
        /// Flag indicating if the expectation for the current training event is mandatory.
        /// </summary>
        public bool ExpectationMandatory
        {
            get { return _expectationMandatory; }
        }

        /// <summary>
        /// Flag indicating if the training event should be shown in appointments.
        /// </summary>
        public bool ShowInAppointmentsCalendar
        {
            get { return _showInAppointmentsCalendar; }
        }

        /// <summary>
        /// The amount of weeks after the training takes place for the release of the scoring
        /// Afterwards the learner wont have access to his results.
        /// </summary>
        public int? AutoReleaseWeeks
        {
            get { return _autoReleaseWeeks; }
        }

        /// <summary>
        /// Flag indicating if the training event appointment should get shown in the education card.
        /// </summary>
        public bool ShowAppointmentInEducationCard
        {
            get { return _showAppointmentInEducationCard; }
        }

        /// <summary>
        /// Flag indicating if the published flag is set.
        /// </summary>
        public bool IsPublished
        {
            get { return _isPublished; }
        }

        /// <summary>
        /// Flag indicating if the archived flag is set.
        /// </summary>
        public bool IsArchived
        {
            get { return _isArchived; }
        }

        /// <summary>
        /// Flag indicating if the cancelled status flag is set.
        /// </summary>
        public virtual bool IsCancelled
        {
            get { return _isCancelled; }
        }

        /// <summary>
        /// Flag indicating if the training event is hidden for learners (should only be visible in Administration).
        /// </summary>
        public bool IsHiddenFromLearners
        {
            get { return _isHiddenFromLearners; }
        }

        /// <summary>
        /// Flag indicating if the register for the evnet is closed.
        /// </summary>
        public virtual bool IsClosed
        {
            get { return _isClosed; }
        }

        /// <summary>
        /// The start date and time for the training event.
        /// </summary>
        public virtual DateTime? StartDate
        {
            get { return _startDate; }
        }

        /// <summary>
        /// The end date and time for the training event.
        /// </summary>
        public DateTime? EndDate
        {
            get { return _endDate; }
        }

        /// <summary>
        /// The start date and time for the training event with buffer.
        /// </summary>
        public DateTime? StartDateWithBuffer
        {
            get
            {
                // The buffer is subtracted only when both the start date and the buffer are set.
                // For example, a 09:00 start with a 15 minute buffer gives 08:45.
                return _startDate.HasValue && _bufferBefore.HasValue ? _startDate.Value.AddMinutes(-_bufferBefore.Value) : _startDate;
            }
        }

        /// <summary>
        /// The end date and time for the training event with buffer.
        /// </summary>
        public DateTime? EndDateWithBuffer
        {
            get
            {
                // The buffer is added only when both the end date and the buffer are set. For
                // example, a 17:00 end with a 30 minute buffer gives 17:30.
                return _endDate.HasValue && _bufferAfter.HasValue ? _endDate.Value.AddMinutes(_bufferAfter.Value) : _endDate;
            }
        }

        /// <summary>
        /// The latest date where a booking or wait list booking is possible.
        /// </summary>
        public DateTime? LatestBookingDate
        {
            get { return _latestBookingDate; }
        }

        /// <summary>
        /// The latest date to be able to cancel a learner booking for the event of the title.
        /// </summary>
        public DateTime? LatestCancellation
        {
            get { return _latestCancellation; }
        }

        /// <summary>
        /// The latest date to be visible in the catalog.
        /// </summary>
        public DateTime? VisibleUntil
        {
            get { return _visibleUntil; }
        }

        /// <summary>
        /// Gets the notification mail addresses.
        /// </summary>
        public string MailAddresses
        {
            get { return _mailAddresses; }
        }

        /// <summary>
        /// The number of weeks before the start of the event when the auto invitation should be sent.
        /// </summary>
        public int? AutoInvitationWeeks
        {
            get { return _autoInvitationWeeks; }
        }

        /// <summary>
        /// The hours before the event the learners should automatically received a reminder.
        /// </summary>
        public int? EmailReminderHours
        {
            get { return this._emailReminderHours; }
        }

        /// <summary>
        /// Flag indicating if the credit points will be inherited from the title.
        /// </summary>
        public bool InheritCreditPoints
        {
            get { return this._inheritCreditPoints; }
        }

        /// <summary>
        /// The training event virtual session code.
        /// </summary>
        public string VirtualSessionCode
        {
            get { return _virtualSessionCode; }
        }

        public string Participants
        {
            get { return _participants; }
        }

        public Guid? TrainingLocationID
        {
            get { return _trainingLocation_id; }
        }

        public virtual Guid? OrganizerId
        {
            get { return _organizer_id; }
        }

        /// <summary>
        /// Gets the calendar color for the training event.
        /// </summary>
        public Color CalendarColor
        {
            get { return _calendarColor; }
        }

        /// <summary>
        /// The seats (in line) related to the training event.
        /// </summary>
        public Dictionary<Guid, int> Seats
        {
            get { return _seats; }
        }

        /// <summary>
        /// The seats (rooms) related to the training event.
        /// </summary>
        public List<Guid> Rooms
        {
            get { return _rooms; }
        }

        /// <summary>
        /// Returns the maximum current waiting list size for a training event.
        /// </summary>
        public virtual int TrainingFreeWaitlistSeats
        {
            get
            {
                // A negative value means the seat count has not been fetched yet. It is loaded
                // lazily once and then cached for the life of this instance. Id must be set at
                // that point.
                if (_trainingFreeWaitlistSeats < 0)
                {
                    _trainingFreeWaitlistSeats = BOTraining.GetTrainingFreeWaitlistSeats(null, this.Id.Value);
                }

                return _trainingFreeWaitlistSeats;
            }
        }

        public string ExternalLink
        {
            get { return _externalLink; }

            set
            {
                // ChangeDetected runs only when the value differs, so assigning the same value
                // leaves HasChanged untouched.
                if (_externalLink != value)
                {
                    this.ChangeDetected();
                    this._externalLink = value;
                }
            }
        }

        public string ExternalLinkLabel
        {
            get { return _externalLinkLabel; }

            set
            {
                // ChangeDetected runs only when the value differs, so assigning the same value
                // leaves HasChanged untouched.
                if (_externalLinkLabel != value)
                {
                    this.ChangeDetected();
                    this._externalLinkLabel = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// Ctor. Must be used.
        /// </summary>
        public TrainingEventBasicModel()
        {
            this.ItemType = ItemType.TrainingEvent;
        }

        /// <summary>
        /// Ctor. Must be used.
        /// </summary>
        /// <param name="version">Version of the TrainingEvent in DB</param>
        public TrainingEventBasicModel(int version)
            : base(version)
        {
            this.ItemType = ItemType.TrainingEvent;
        }

        #region ILoadableFromDatabase

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            // Base item data is loaded first. The training fields below are filled only when both
            // an Id and a basic row exist, and otherwise they keep their defaults.
            base.LoadDataFromDatabase(currentUser);


            if (this.Id != null)
            {
                var basicDR = BOTraining.GetTrainingBasic(currentUser.Mandator.Id, this.Id.Value);

                if (basicDR != null)
                {
                    // A DBNull value counts as not a micro training instead of failing the
                    // conversion.
                    _isMicroTraining = !basicDR.IsNull("isMicroTraining") && Convert.ToInt32(basicDR["isMicroTraining"]) == 1;

                    _trainingTitleID = (Guid)basicDR["trainingTitle_id"];

                    _currentWorkflow = (BOTraining.WorkflowType)basicDR["workflow"];

                    this._maxWaitList = basicDR["maxWaitList"] is DBNull ? null : (int?)basicDR["maxWaitList"];

                    _startDate = CommonHelper.GetDate(basicDR["startDate"]);

                    _endDate = CommonHelper.GetDate(basicDR["endDate"]);

                    _location = basicDR["location"].ToString();

                    _bufferBefore = CommonHelper.GetInt(basicDR["bufferBefore"]);

                    _bufferAfter = CommonHelper.GetInt(basicDR["bufferAfter"]);

                    _roomSize = CommonHelper.GetInt(basicDR["roomSize"]);

                    // A DBNull value becomes null here, although the field starts out as an empty
                    // string.
                    this._virtualSessionCode = basicDR.IsNull("virtualSessionCode") ? null : basicDR["virtualSessionCode"].ToString();

                    _activityID = basicDR.IsNull("activity_id") ? null : (int?)basicDR["activity_id"];

                    _groupID = basicDR.IsNull("group_id") ? null : (int?)basicDR["group_id"];

                    _isVirtual = Convert.ToBoolean(basicDR["isVirtual"]);

                    _courseUnits = basicDR["courseunits"].ToString();

                    _durationMinutes = CommonHelper.GetInt(basicDR["durationMinutes"]);

                    this.LearningTypeId = basicDR["learningType_id"] as int?;

                    this.LearningContent = basicDR["learningContent"] as string;

                    this._autoInvitationWeeks = CommonHelper.GetInt(basicDR["autoInvitationWeeks"]);

                    this._emailReminderHours = CommonHelper.GetInt(basicDR["emailReminderHours"]);

                    this._participants = basicDR.IsNull("Participants") ? null : basicDR["Participants"].ToString();

                    this.CertificateId = CommonHelper.GetGuidNullable(basicDR["certificate_id"]);

                    this._inheritCreditPoints = Convert.ToBoolean(basicDR["inheritCreditPoints"]);

                    _availableEducationTimeFromTitle = Convert.ToInt32(basicDR["availableEducationTimeFromTitle"]);

                    _latestCancellation = CommonHelper.GetDate(basicDR, "latestCancellation");

                    _latestBookingDate = CommonHelper.GetDate(basicDR, "LatestBookingDate");

                    _visibleUntil = CommonHelper.GetDate(basicDR, "visibleUntil");

                    _mailAddresses = basicDR["notificationMailAddresses"].ToString();

                    _autoReleaseWeeks = basicDR["autoReleaseWeeks"] is DBNull ? null : (int?)basicDR["autoReleaseWeeks"];

                    this._expectationMandatory = Convert.ToInt32(basicDR["expectationMandatory"]) == 1;

                    this._showInAppointmentsCalendar = Convert.ToInt32(basicDR["showInAppointments"]) == 1;

                    this._showAppointmentInEducationCard = Convert.ToInt32(basicDR["isVisibleInEducationCard"]) == 1;

                    this._isPublished = Convert.ToInt32(basicDR["isPublished"]) == 1;

                    this._isArchived = Convert.ToInt32(basicDR["isArchived"]) == 1;

                    this._isCancelled = Convert.ToInt32(basicDR["IsCancelled"]) == 1;

                    this._isHiddenFromLearners = Convert.ToInt32(basicDR["isHiddenFromLearners"]) == 1;

                    // A DBNull value counts as not closed. Most other flags are converted directly
                    // and so require a non-null column.
                    this._isClosed = !basicDR.IsNull("isClosed") && Convert.ToInt32(basicDR["isClosed"]) == 1;

                    // A DBNull value becomes an empty string, so these properties are never null
                    // after a load.
                    this._externalLink = basicDR.IsNull("externalLink") ? string.Empty : basicDR["externalLink"].ToString();

                    this._externalLinkLabel = basicDR.IsNull("externalLinkLabel") ? string.Empty : basicDR["externalLinkLabel"].ToString();

                    this._trainingLocation_id = basicDR.IsNull("trainingLocation_id") ? null : (Guid?)basicDR["trainingLocation_id"];

                    this._organizer_id = basicDR.IsNull("organizer_id") ? null : (Guid?)basicDR["organizer_id"];
                    _createdByMandator = CommonHelper.GetGuid(basicDR["mandator_id"]);

                    // The color is stored as an ARGB integer. A DBNull value becomes Color.Empty.
                    _calendarColor = basicDR.IsNull("calendarColor") ? Color.Empty : Color.FromArgb((int)basicDR["calendarColor"]);

                    this._isMsTeams = Convert.ToBoolean(basicDR["isMsTeams"]);

                    this._isHybrid = Convert.ToBoolean(basicDR["isHybrid"]);

                    // Seats are refreshed after the title id is set, because the seat query uses
                    // TrainingTitleID.
                    this.UpdateSeats(currentUser);

                    DataTable dtRooms = BOTrainingLocations.GetRoomsForTraining(this.Id.Value);

                    // The rooms list is cleared before it is refilled, so repeated loads do not
                    // accumulate duplicate rooms.
                    _rooms.Clear();
                    _rooms.AddRange(dtRooms.AsEnumerable().Select(room => room.Field<Guid>("room_id")));
                }
            }
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            throw new Exception("Not implemented!");
        }
        #endregion

        public void UpdateSeats(AppUser currentUser)
        {
            // Only rows with a non-null, non-negative seat count are kept. A duplicate id would
            // make Add throw.
            var rows = BOTraining.GetTrainingSeatsCountOrgUnit(currentUser.MandantId, this.Id, this.TrainingTitleID, currentUser, true).AsEnumerable().Where(
                row => row.Field<int?>("seatCount") != null && row.Field<int?>("seatCount") >= 0);

            this._seats.Clear();

            foreach (var row in rows)
                this._seats.Add(row.Field<Guid>("id"), row.Field<int>("seatCount"));
        }

        public object Clone()
        {
            // This is a shallow copy, so the clone shares the seat dictionary and room list with
            // the original. The clone has the same runtime type as this instance.
            return this.MemberwiseClone();
        }
    }
}
