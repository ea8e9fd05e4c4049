/*
 * Holds the editable state of a training event for the admin content tool and tracks whether
 * anything was edited. Most setters compare the old and new value and call ChangeDetected only
 * when they differ. HasChanged combines that flag with content checks of seats, hotels, rooms and
 * trainers against their original snapshots, and with each agenda day's own flag. Several getters
 * derive values from the agenda instead of the stored field: EducationTime, StartDate and EndDate,
 * with StartDate and EndDate writing the derived time back into the field. Cancel and Close
 * persist through SaveDataToDatabase before updating the training status.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using log4net;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.MsTeams;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
	[Serializable]
	public partial class TrainingEventModel : ItemModel, ICloneable, IRelatedAuthorization, IAuthorized
	{
		/// <summary>
		/// Lets code outside the class mark this model as modified through the base change flag.
		/// </summary>
		public void ChangeDetected()
		{
			base.ChangeDetected();
		}

		public override bool HasChanged
		{
			get
			{
				// Seats match only if every original key/value pair is still present and the
				// counts are equal, so order is ignored. Hotels, rooms and trainers use
				// SequenceEqual, so reordering them counts as a change. Only when everything
				// matches do the agenda days' flags decide the result.
				if (!base.HasChanged &&
					_originalSeats.All(pair => _seats.Contains(pair)) &&
					_originalSeats.Count == _seats.Count &&
					_originalHotels.SequenceEqual(Hotels) &&
					_originalRooms.SequenceEqual(Rooms) &&
					_originalTrainers.SequenceEqual(Trainers))
				{
					return TrainingEventAgendas.Any(entry => entry.Value.HasChanged);
				}
				return true;
			}
		}

		private Veldabex.BizObjects.Model.AdminTool.ContentManagement.ProtocolTypeModel _protocol = null;
		public Veldabex.BizObjects.Model.AdminTool.ContentManagement.ProtocolTypeModel ProtocolType
		{
			get
			{
				// The loaded protocol type is cached. If no assigned type is found, _protocol
				// stays null, and every later read queries the database again.
				if (_protocol == null)
				{
					if (_trainingTitleID != Guid.Empty)
					{
						DataRow row = BOProtocolTypes.GetAssignedProtocolType(_trainingTitleID);
						if (row != null)
						{
							Guid protokollTypeID = CommonHelper.GetGuid(row["id"], Guid.Empty);
							// An id that resolves to Guid.Empty is treated as having no protocol
							// type.
							if (protokollTypeID != Guid.Empty)
							{
								_protocol = BOProtocolTypes.MapDataRowToObject(BOProtocolTypes.Get(protokollTypeID), null);
							}
						}
					}
				}
				return _protocol;
			}
		}

		private int _sortOrder = 0;
		public int SortOrder
		{
			get { return _sortOrder; }
			set
			{
				if (_sortOrder != value)
				{
					ChangeDetected();
					_sortOrder = value;
				}
			}
		}

		private bool _isMicroTraining = false;
		public bool IsMicroTraining
		{
			get { return _isMicroTraining; }
			set
			{
				if (_isMicroTraining != value)
				{
					ChangeDetected();
					_isMicroTraining = value;
				}
			}
		}

		private bool _isMsTeams = false;
		public bool IsMsTeams
		{
			get { return _isMsTeams; }
			set
			{
				if (_isMsTeams != value)
				{
					ChangeDetected();
					_isMsTeams = value;
				}
			}
		}

		private bool _isHybrid = false;
		public bool IsHybrid
		{
			get { return _isHybrid; }
			set
			{
				if (_isHybrid != value)
				{
					_isHybrid = value;
					ChangeDetected();
				}
			}
		}

		private bool _isVirtual = false;
		public bool IsVirtual
		{
			get { return _isVirtual; }
			set
			{
				if (_isVirtual != value)
				{
					ChangeDetected();
					_isVirtual = value;
				}
			}
		}

		private bool _isWaitingListAutomaticallyAdvanced = false;
		public bool IsWaitingListAutomaticallyAdvanced
		{
			get { return _isWaitingListAutomaticallyAdvanced; }
			set
			{
				_isWaitingListAutomaticallyAdvanced = TrackChange<bool>(value, _isWaitingListAutomaticallyAdvanced);
			}
		}

		/// <summary>
		/// Unlike most setters here, ActivityId and GroupId do not call ChangeDetected. Changing
		/// them alone does not make HasChanged true.
		/// </summary>
		private int? _activityID;
		public int? ActivityId
		{
			get { return _activityID; }
			set { _activityID = value; }
		}

		private int? _groupID;
		public int? GroupId
		{
			get { return _groupID; }
			set { _groupID = value; }
		}

		private int? _bufferBefore = null;
		public int? BufferBefore
		{
			get
			{
				return _bufferBefore;
			}
			set
			{
				// Compares both the value and HasValue, so going from null to 0 counts as a
				// change. For example, null and 0 both give 0 from GetValueOrDefault, but HasValue
				// differs (false versus true).
				if (!_bufferBefore.GetValueOrDefault().Equals(value.GetValueOrDefault()) || _bufferBefore.HasValue != value.HasValue)
				{
					ChangeDetected();
					_bufferBefore = value;
				}
			}
		}

		private int? _bufferAfter = null;
		public int? BufferAfter
		{
			get
			{
				return _bufferAfter;
			}
			set
			{
				if (!_bufferAfter.GetValueOrDefault().Equals(value.GetValueOrDefault()) || _bufferAfter.HasValue != value.HasValue)
				{
					ChangeDetected();
					_bufferAfter = value;
				}
			}
		}

		/// <summary>
		/// Read-only here; nothing in this class sets the field.
		/// </summary>
		private bool _onlyQualifiedTrainersAllowed = false;
		public bool OnlyQualifiedTrainers
		{
			get { return _onlyQualifiedTrainersAllowed; }
		}

		private Guid _trainingTitleID;
		public Guid TrainingTitleID
		{
			get { return _trainingTitleID; }
			set
			{
				if (_trainingTitleID != value)
				{
					ChangeDetected();
					_trainingTitleID = value;
				}
			}
		}

		private BOTraining.WorkflowType _currentWorkflow = BOTraining.WorkflowType.Unknown;
		public BOTraining.WorkflowType CurrentWorkflow
		{
			get { return _currentWorkflow; }
			set
			{
				if (_currentWorkflow != value)
				{
					ChangeDetected();
					_currentWorkflow = value;
				}
			}
		}

		private string _location;
		public string Location
		{
			get
			{
				return _location;
			}
			set
			{
				if (_location != value)
				{
					ChangeDetected();
					_location = value;
				}
			}
		}

		/// <summary>
		/// A plain flag that does not call ChangeDetected.
		/// </summary>
		private bool _locationChanged = false;
		public bool LocationChanged
		{
			get
			{
				return _locationChanged;
			}
			set
			{
				_locationChanged = value;
			}
		}

		private string _courseUnits;
		public string CourseUnits
		{
			get
			{
				return _courseUnits;
			}
			set
			{
				if (_courseUnits != value)
				{
					ChangeDetected();
					_courseUnits = value;
				}
			}
		}

		private int? _roomSize = null;
		public int? RoomSize
		{
			get
			{
				return _roomSize;
			}
			set
			{
				if (!_roomSize.GetValueOrDefault().Equals(value.GetValueOrDefault()) || _roomSize.HasValue != value.HasValue)
				{
					ChangeDetected();
					_roomSize = value;
				}
			}
		}

		private int? _durationMinutes;
		public int? DurationMinutes
		{
			get
			{
				return _durationMinutes;
			}
			set
			{
				if (_durationMinutes.GetValueOrDefault() != value.GetValueOrDefault() || _durationMinutes.HasValue != value.HasValue)
				{
					ChangeDetected();
					_durationMinutes = value;
				}
			}
		}

		private int? _minParticipants;
		public int? MinParticipants
		{
			get
			{
				return _minParticipants;
			}
			set
			{
				if (_minParticipants.GetValueOrDefault() != value.GetValueOrDefault() || _minParticipants.HasValue != value.HasValue)
				{
					ChangeDetected();
					_minParticipants = value;
				}
			}
		}

		private int _educationTime = 0;
		public override int EducationTime
		{
			get
			{
				// When any agenda activity is scorable, the stored value is ignored and the result
				// is the sum of scorable durations across all days. Example: day 1 has a scorable
				// 90 and a non-scorable 30, day 2 has a scorable 60, so the result is 150.
				if (TrainingEventAgendas.Count > 0 && HasAgendaWithScores)
				{
					return Convert.ToInt32(TrainingEventAgendas.Values.Sum(day =>
						day.Agenda.Sum(activity =>
							activity.Value.IsScorable ? activity.Value.Duration : 0)));
				}
				else
				{
					return _educationTime;
				}
			}
			set
			{
				if (_educationTime != value)
				{
					// With scorable agenda entries, the assigned value is discarded and the agenda
					// sum is stored instead, without calling ChangeDetected. The outer check
					// compares against the old stored value, so assigning that same value skips
					// the recalculation.
					if (TrainingEventAgendas.Count > 0 && HasAgendaWithScores)
					{
						_educationTime = Convert.ToInt32(TrainingEventAgendas.Values.Sum(day =>
							day.Agenda.Sum(activity =>
								activity.Value.IsScorable ? activity.Value.Duration : 0)));
					}
					else
					{
						ChangeDetected();
						_educationTime = value;
					}
				}
			}
		}

		private int _educationTimeFromTitle = 0;
		public int EducationTimeFromTitle
		{
			get { return _educationTimeFromTitle; }
			set
			{
				if (_educationTimeFromTitle != value)
				{
					ChangeDetected();
					_educationTimeFromTitle = value;
				}
			}
		}

		[NotViewEquatable]
		public bool MSTeamsValidForManipulation
		{
			// True only for a published Teams or hybrid event that has a non-empty ExternalLink.
			// Cancel uses it to decide whether to delete the online meeting.
			get { return (IsMsTeams || IsHybrid) && IsPublished ? !string.IsNullOrEmpty(ExternalLink) : false; }
		}

		[NotViewEquatable]
		public bool HasAgendaWithScores
		{
			get
			{
				return TrainingEventAgendas.Any(day =>
						day.Value.Agenda.Any(activity =>
							activity.Value.IsScorable));
			}
		}

		[NotViewEquatable]
		public bool HasAgendaEntries
		{
			get
			{
				return TrainingEventAgendas.Any(day => day.Value.Agenda.Count > 0);
			}
		}

		[NotViewEquatable]
		public bool HasAgendaEntriesOnFirstDay
		{
			get
			{
				if (_agenda.Count > 0)
				{
					// The first day is the one with the lowest OrderId, not the first dictionary
					// entry.
					return _agenda.Values.OrderBy(day => day.OrderId).First().Agenda.Count > 0;
				}

				return false;
			}
		}

		private int? _maxWaitList;
		public int? MaxWaitList
		{
			get
			{
				return _maxWaitList;
			}
			set
			{
				if (_maxWaitList.GetValueOrDefault() != value.GetValueOrDefault() || _maxWaitList.HasValue != value.HasValue)
				{
					ChangeDetected();
					_maxWaitList = value;
				}
			}
		}

		private bool _expectationMandatory = false;
		public bool ExpectationMandatory
		{
			get { return _expectationMandatory; }
			set
			{
				if (_expectationMandatory != value)
				{
					ChangeDetected();
					_expectationMandatory = value;
				}
			}
		}

		private bool _showInAppointmentsCalendar = true;
		public bool ShowInAppointmentsCalendar
		{
			get { return _showInAppointmentsCalendar; }
			set
			{
				if (_showInAppointmentsCalendar != value)
				{
					ChangeDetected();
					_showInAppointmentsCalendar = value;
				}
			}
		}

		/// <summary>
		/// The lifted != operator on int? treats null and 0 as different, so this behaves like the
		/// HasValue checks on the other nullable setters.
		/// </summary>
		public int? AutoReleaseWeeks
		{
			get { return _autoReleaseWeeks; }
			set
			{
				if (_autoReleaseWeeks != value)
				{
					ChangeDetected();
					_autoReleaseWeeks = value;
				}
			}
		}

		private bool _showAppointmentInEducationCard = true;
		public bool ShowAppointmentInEducationCard
		{
			get { return _showAppointmentInEducationCard; }
			set
			{
				if (_showAppointmentInEducationCard != value)
				{
					ChangeDetected();
					_showAppointmentInEducationCard = value;
				}
			}
		}

		private bool _isPublished;
		public bool IsPublished
		{
			get { return _isPublished; }
			set
			{
				if (_isPublished != value)
				{
					ChangeDetected();
					_isPublished = value;
				}
			}
		}

		private bool _isArchived = false;
		public bool IsArchived
		{
			get
			{
				return _isArchived;
			}
			set
			{
				if (_isArchived != value)
				{
					ChangeDetected();
					_isArchived = value;
				}
			}
		}

		public bool _isCancelled = false;
		public bool IsCancelled { get { return _isCancelled; } }
		public void Cancel(AppUser currentUser)
		{
			// Cancelling twice does nothing. The Teams deletion and the status update run only
			// once.
			if (_isCancelled)
				return;

			if (MSTeamsValidForManipulation)
			{
				try
				{
					// Blocks on an async Graph-style call. Task.Run keeps the await off the
					// caller's synchronization context, so waiting on Result does not wait on a
					// context the caller already holds.
					var x = System.Threading.Tasks.Task.Run<bool>(async () =>
					{
						var result = await OnlineMeetingManager.DeleteOnlineMeeting(
							currentUser.VeldabexSettings.Features.MSTeams, ExternalLink);
						return result;
					});
					bool deleted = x.Result;
				}
				catch (Exception ex)
				{
					log.Error("Failed to delete onlineMeeting", ex);
				}
				// Setting ExternalLink goes through its setter, so it marks the model as changed
				// before the save.
				ExternalLink = null;
			}
			// Cancelling also closes the event. The flags are saved before ChangeTrainingStatus
			// runs. Id must have a value, or Id.Value throws.
			_isCancelled = _isClosed = true;
			SaveDataToDatabase(currentUser);
			BOTraining.ChangeTrainingStatus(Id.Value, currentUser.UserId, true, true);
		}

		private bool _isHiddenFromLearners = false;
		public bool IsHiddenFromLearners
		{
			get { return _isHiddenFromLearners; }
			set
			{
				if (_isHiddenFromLearners != value)
				{
					ChangeDetected();
					_isHiddenFromLearners = value;
				}
			}
		}

		private bool _isClosed = false;
		public bool IsClosed
		{
			get { return _isClosed; }
		}

		public void Close(AppUser currentUser)
		{
			// Close, like Cancel, runs only once. It passes null as the third status argument
			// where Cancel passes true.
			if (!_isClosed)
			{
				_isClosed = true;
				SaveDataToDatabase(currentUser);
				BOTraining.ChangeTrainingStatus(Id.Value, currentUser.UserId, null, true);
			}
		}

		private DateTime? _startDate;
		public DateTime? StartDate
		{
			get
			{
				if (HasAgendaEntriesOnFirstDay)
				{
					// If the first day has agenda entries, the time of day is replaced by that
					// day's StartTime, with seconds set to zero. The result is written back into
					// _startDate without ChangeDetected. Example: a stored 08:00 with a first-day
					// StartTime of 09:30 reads as 09:30 on the same date.
					if (_startDate.HasValue)
					{
						TrainingEventAgendaDay firstDay = _agenda.OrderBy(day => day.Value.OrderId).First().Value;
						if (firstDay.StartTime.HasValue)
						{
							TimeSpan tempTime = firstDay.StartTime.Value;
							_startDate = new DateTime(
								_startDate.Value.Year, _startDate.Value.Month, _startDate.Value.Day,
								tempTime.Hours, tempTime.Minutes, 0);
						}
					}
				}
				return _startDate;
			}
			set
			{
				if (_startDate != value)
				{
					ChangeDetected();
					_startDate = value;
				}
			}
		}

		private DateTime? _endDate;
		public DateTime? EndDate
		{
			get
			{
				if (_agenda.Count > 0)
				{
					if (_endDate.HasValue)
					{
						// The last day is the highest OrderId. Its end time comes from the
						// activity with the latest StartTime, not the latest EndTime. Example:
						// activities 09:00–12:00 and 13:00–14:30 give 14:30.
						TrainingEventAgendaDay lastDay = _agenda.OrderBy(day => day.Value.OrderId).Last().Value;
						if (lastDay.Agenda.Count > 0)
						{
							TimeSpan tempTime = lastDay.Agenda.OrderBy(activity => activity.Value.StartTime).Last().Value.EndTime;
							// Like StartDate, this overwrites the stored field on read and does
							// not mark a change.
							_endDate = new DateTime(
								_endDate.Value.Year, _endDate.Value.Month, _endDate.Value.Day,
								tempTime.Hours, tempTime.Minutes, 0);
						}
					}
				}
				return _endDate;
			}
			set
			{
				if (_endDate != value)
				{
					ChangeDetected();
					_endDate = value;
				}
			}
		}

		public DateTime? StartDateWithBuffer
		{
			get
			{
				// Reads the raw _startDate, not StartDate, so the agenda-based time applies only
				// if the StartDate getter has already run. Example: a start of 09:00 with
				// BufferBefore 30 gives 08:30.
				if (_startDate == null || _bufferBefore == null)
					return _startDate;

				return ((DateTime)_startDate).AddMinutes(-(int)_bufferBefore);
			}
		}

		public DateTime? EndDateWithBuffer
		{
			get
			{
				// Adds BufferAfter minutes to the raw _endDate. If either value is null, _endDate
				// is returned unchanged.
				if (_endDate == null || _bufferAfter == null)
					return _endDate;

				return ((DateTime)_endDate).AddMinutes((int)_bufferAfter);
			}
		}

		private bool _hasRoomBookings = true;

		private string _latestBookingDate;
		public string LatestBookingDate
		{
			get
			{
				return _latestBookingDate;
			}
			set
			{
				if (_latestBookingDate != value)
				{
					ChangeDetected();
					_latestBookingDate = value;
				}
			}
		}

		private string _latestCancellation;
		public string LatestCancellation
		{
			get
			{
				return _latestCancellation;
			}
			set
			{
				if (_latestCancellation != value)
				{
					ChangeDetected();
					_latestCancellation = value;
				}
			}
		}

		private Guid? _organizer_id;

		private bool _deleted = false;

		private string _visibleUntil;
		public string VisibleUntil
		{
			get
			{
				return _visibleUntil;
			}
			set
			{
				if (_visibleUntil != value)
				{
					ChangeDetected();
					_visibleUntil = value;
				}
			}
		}

		private string _mailAddresses;
		public string MailAddresses
		{
			get
			{
				return _mailAddresses;
			}
			set
			{
				if (_mailAddresses != value)
				{
					ChangeDetected();
					_mailAddresses = value;
				}
			}
		}

		private int _bookedUserCount = 0;

		private int _bookedAllMandatorsUserCount = 0;

		private bool _multiAssignment = false;

		private bool _hasOvernightInformation = false;

		/// <summary>
		/// The setter compares references. Assigning a new list with the same content still marks a
		/// change. Changing the returned list in place does not call ChangeDetected, but HasChanged
		/// still detects it through the comparison with _originalTrainers.
		/// </summary>
		public List<Guid> Trainers
		{
			get { return _trainers; }
			set {
				if (_trainers != value)
				{
					ChangeDetected();
					_trainers = value;
				}
			}
		}

		public Dictionary<Guid, string> TrainersVirtualSessionCodes
		{
			get { return _trainersVirtualSessionCodes; }
			set
			{
				if (_trainersVirtualSessionCodes != value)
				{
					ChangeDetected();
					_trainersVirtualSessionCodes = value;
				}
			}
		}

		public string TrainersNames
		{
			get { return _trainersNames; }
		}

		bool _agendaDataLoaded = false;

		public string HintsForParticipants
		{
			get { return _hintsForParticipants; }
			set
			{
				if (_hintsForParticipants != value)
				{
					ChangeDetected();
					_hintsForParticipants = value;
				}
			}
		}

		public string OrganizationalInfo
		{
			get { return _organizationalInfo; }
			set
			{
				if (_organizationalInfo != value)
				{
					ChangeDetected();
					_organizationalInfo = value;
				}
			}
		}

		public string Participants
		{
			get { return _participants; }
			set
			{
				if (_participants != value)
				{
					ChangeDetected();
					_participants = value;
				}
			}
		}

		public string ExternalLink
		{
			get { return _externalLink; }
			set
			{
				if (_externalLink != value)
				{
					ChangeDetected();
					_externalLink = value;
				}
			}
		}

		public string ExternalLinkLabel
		{
			get { return _externalLinkLabel; }
			set
			{
				if (_externalLinkLabel != value)
				{
					ChangeDetected();
					_externalLinkLabel = value;
				}
			}
		}

		public List<Guid> Hotels
		{
			get { return _hotels; }
			set
			{
				if (_hotels != value)
				{
					ChangeDetected();
					_hotels = value;
				}
			}
		}

		public List<Guid> Rooms
		{
			get { return _rooms; }
			set
			{
				if (_rooms != value)
				{
					ChangeDetected();
					_rooms = value;
				}
			}
		}

		/// <summary>
		/// Media and Seats are exposed without setters. Media is meant to be edited through
		/// AddEditMedia, RemoveMedia and RemoveAllMedia, which keep the change flag in step.
		/// </summary>
		public Dictionary<Guid, int> Media
		{
			get { return _media; }
		}

		public Dictionary<Guid, int> Seats
		{
			get { return _seats; }
		}

		private int? _autoInvitationWeeks;
		public int? AutoInvitationWeeks
		{
			get { return _autoInvitationWeeks; }
			set
			{
				if (_autoInvitationWeeks != value)
				{
					ChangeDetected();
					_autoInvitationWeeks = value;
				}
			}
		}

		private int? _emailReminderHours;
		public int? EmailReminderHours
		{
			get { return _emailReminderHours; }
			set
			{
				if (_emailReminderHours != value)
				{
					ChangeDetected();
					_emailReminderHours = value;
				}
			}
		}

		/// <summary>
		/// Inserts a new entry or updates an existing one. Writing the same quantity again, such as
		/// 3 over 3, returns early without marking a change.
		/// </summary>
		public void AddEditMedia(Guid media_id, int quantity)
		{
			if (_media.ContainsKey(media_id))
			{
				if (_media[media_id] == quantity)
					return;

				_media[media_id] = quantity;
			}
			else
			{
				_media.Add(media_id, quantity);
			}
			ChangeDetected();
		}

		public void RemoveMedia(Guid media_id)
		{
			// Marks a change only if the key existed and was removed.
			if (_media.Remove(media_id))
				ChangeDetected();
		}

		public void RemoveAllMedia()
		{
			// Always marks a change, even if the collection was already empty. A dictionary
			// obtained earlier from Media keeps its old entries.
			_media = new Dictionary<Guid, int>();
			ChangeDetected();
		}

		public bool InheritEducationTime
		{
			get
			{
				// Any scorable agenda activity forces false. In that case EducationTime comes from
				// the agenda and is not inherited.
				if (TrainingEventAgendas.Count > 0)
				{
					if (TrainingEventAgendas.Values.Any(day =>
						day.Agenda.Any(activity =>
							activity.Value.IsScorable)))
					{
						return false;
					}
				}
				return _inheritEducationTime;
			}
			set
			{
				if (TrainingEventAgendas.Count > 0)
				{
					if (TrainingEventAgendas.Values.Any(day =>
						day.Agenda.Any(activity =>
							activity.Value.IsScorable)))
					{
						// The setter also forces the stored value to false in that case, without
						// calling ChangeDetected, whatever value was assigned.
						_inheritEducationTime = false;
						return;
					}
				}
				if (_inheritEducationTime != value)
				{
					ChangeDetected();
					_inheritEducationTime = value;
				}
			}
		}

		public string VirtualSessionCode
		{
			get
			{
				return _vistualSessionCode;
			}
			set
			{
				if (_vistualSessionCode != value)
				{
					ChangeDetected();
					_vistualSessionCode = value;
				}
			}
		}

		private Guid? _trainingLocation_id;
		public Guid? TrainingLocationID
		{
			get { return _trainingLocation_id; }
			set
			{
				// Nullable Guid comparison, so switching between null and any Guid, Guid.Empty
				// included, counts as a change.
				if (_trainingLocation_id != value)
				{
					ChangeDetected();
					_trainingLocation_id = value;
				}
			}
		}

		private Guid? _mainFocus_id;

		private Right? _relatedGlobalRight = null;

		private Dictionary<Guid, Right> _relatedOrganisationUnitsRights = null;
	}
}
