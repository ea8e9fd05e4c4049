/*
 * Loads, edits and saves a training title for the admin content tool. LoadDataFromDatabase fills
 * the fields from one title row, then loads the assigned mandators, main focuses and subjects, and
 * keeps a snapshot of the main focus ids. The setters flag edits through ChangeDetected or
 * TrackChange. SaveDataToDatabase maps the model to a DTO and either creates or changes the title,
 * then syncs annotations, mandators, the main focus difference, subjects, recertification
 * exclusions and organisation unit permissions, pushing removed permissions down to the title's
 * events. Save sends a creation mail only when the title had no Id before the base save ran.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Transactions;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.BizObjects.Authorization;
using Newtonsoft.Json;
using System.Web;
using System.Web.UI;
using System.Web.Configuration;
using System.Data.SqlTypes;
using Microsoft.Owin;
using System.Data.SqlClient;
using Veldabex.Core.Extensions;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A training title item: scalar fields from the title row plus three id lists (assigned
    /// mandators, main focuses, subjects), with a distributed read-only authorization applied when
    /// another mandator owns the title.
    /// </summary>
    [Serializable]
    public class TrainingTitleModel : ItemModel, IDistributableAuthorization
    {
        private System.Guid _mandatorId;
        private BOTraining.WorkflowType _currentWorkflow;
        private string _contents;
        private bool _isWaitingListAutomaticallyAdvanced;

        private string _target;
        private string _approach;
        private string _participants;
        private string _participantCount;
        private string _duration;
        private int? _durationMinutes;
        private string _trainers;
        private string _oldCosts;
        private System.Guid? _feedbackId;
        private int? _endFeedbackReminderMonths;
        private BOTraining.EventType? _typeId;
        private string _mailAddresses;
        private string _department;
        private string _area;
        private System.Drawing.Color _calendarColor = System.Drawing.Color.Empty;
        private bool _onlyQualifiedTrainersAllowed;
        private System.Nullable<System.Guid> _eventFeedbackId;
        private System.Nullable<int> _eventFeedbackStartWeeks;
        private System.Nullable<int> _eventFeedbackRepeatWeeks;
        private System.Nullable<int> _eventFeedbackEndMonths;
        private string _documentTitle;
        private bool _isArchived;
        private List<System.Guid> _assignedMandators = new List<System.Guid>();
        private Guid _invitationMailTemplateId;
        private System.Guid? _protocolTypeId;
        private int? _protocolTypeVersion;
        private List<System.Guid> _mainFocusIds = new List<System.Guid>();
        /// <summary>
        /// Copy of MainFocusIds taken right after loading; HasChanged compares against it, and
        /// SaveDataToDatabase diffs it with the current list to decide which main focuses to remove
        /// or add.
        /// </summary>
        private List<System.Guid> _originalMainFocusIds = new List<System.Guid>();
        private List<System.Guid> _subjectIds = new List<System.Guid>();
        private int? _maxEventDurationDays;
        private string _objective;
        private bool _allowReservation;
        /// <summary>
        /// Global right held before SetAuthorizationOfDistributedItem replaced it with View; an
        /// update writes this value back so that viewing a distributed title does not store View as
        /// its right. Null when the title was not distributed, in which case Authorization.Global
        /// is used.
        /// </summary>
        private Right? OriginalGlobalRight;

        public override bool HasChanged
        {
            get
            {
                // MainFocusIds is usually edited in place through AddRange or Add, which bypasses
                // its setter, so the list contents are compared here as well; SequenceEqual is
                // order-sensitive, so the same ids in a different order also count as a change.
                return base.HasChanged || !_originalMainFocusIds.SequenceEqual(MainFocusIds);
            }
        }

        [NotViewEquatable]
        public System.Guid MandatorId
        {
            get
            {
                return _mandatorId;
            }
            set
            {
                if (_mandatorId != value)
                {
                    ChangeDetected();
                    _mandatorId = value;
                }
            }
        }

        [NotViewEquatable]
        public BOTraining.WorkflowType CurrentWorkflow
        {
            get
            {
                return _currentWorkflow;
            }
            set
            {
                if (_currentWorkflow != value)
                {
                    ChangeDetected();
                    _currentWorkflow = value;
                }
            }
        }

        public string Contents
        {
            get
            {
                return _contents;
            }
            set
            {
                if (_contents != value)
                {
                    ChangeDetected();
                    _contents = value;
                }
            }
        }

        public bool IsWaitingListAutomaticallyAdvanced
        {
            get
            {
                return _isWaitingListAutomaticallyAdvanced;
            }
            set
            {
                _isWaitingListAutomaticallyAdvanced = TrackChange(value, _isWaitingListAutomaticallyAdvanced);
            }
        }

        public string Target
        {
            get
            {
                return _target;
            }
            set
            {
                if (_target != value)
                {
                    ChangeDetected();
                    _target = value;
                }
            }
        }

        public string Approach
        {
            get
            {
                return _approach;
            }
            set
            {
                if (_approach != value)
                {
                    ChangeDetected();
                    _approach = value;
                }
            }
        }

        public string Participants
        {
            get
            {
                return _participants;
            }
            set
            {
                if (_participants != value)
                {
                    ChangeDetected();
                    _participants = value;
                }
            }
        }

        public string ParticipantCount
        {
            get
            {
                return _participantCount;
            }
            set
            {
                if (_participantCount != value)
                {
                    ChangeDetected();
                    _participantCount = value;
                }
            }
        }

        public string Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                if (_duration != value)
                {
                    ChangeDetected();
                    _duration = value;
                }
            }
        }

        public int? DurationMinutes
        {
            get
            {
                return _durationMinutes;
            }
            set
            {
                if (_durationMinutes != value)
                {
                    ChangeDetected();
                    _durationMinutes = value;
                }
            }
        }

        public string Trainers
        {
            get
            {
                return _trainers;
            }
            set
            {
                if (_trainers != value)
                {
                    ChangeDetected();
                    _trainers = value;
                }
            }
        }

        /// <summary>
        /// Read-only; the value only comes from the oldCosts column in LoadDataFromDatabase and is
        /// not passed to either save call.
        /// </summary>
        public string OldCosts
        {
            get
            {
                return _oldCosts;
            }
        }

        public System.Guid? FeedbackId
        {
            get
            {
                return _feedbackId;
            }
            set
            {
                if (_feedbackId != value)
                {
                    ChangeDetected();
                    _feedbackId = value;
                }
            }
        }

        public int? EndFeedbackReminderMonths
        {
            get
            {
                return _endFeedbackReminderMonths;
            }
            // The field is assigned even when the value is equal; only a real difference flags a
            // change.
            set
            {
                if (_endFeedbackReminderMonths != value)
                {
                    ChangeDetected();
                }
                _endFeedbackReminderMonths = value;
            }
        }

        public BOTraining.EventType? TypeId
        {
            get
            {
                return _typeId;
            }
            set
            {
                if (_typeId != value)
                {
                    ChangeDetected();
                    _typeId = value;
                }
            }
        }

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

        public string Department
        {
            get
            {
                return _department;
            }
            set
            {
                if (_department != value)
                {
                    ChangeDetected();
                    _department = value;
                }
            }
        }

        public string Area
        {
            get
            {
                return _area;
            }
            set
            {
                if (_area != value)
                {
                    ChangeDetected();
                    _area = value;
                }
            }
        }

        /// <summary>
        /// Area has the form "curriculum;catalog", which LoadDataFromDatabase builds; the first
        /// part must be exactly "1". The Push workflow always shows in the curriculum, and a null
        /// Area does not. Example: Area "1;0" gives true here and false for AreaShowCatalog.
        /// </summary>
        public bool AreaShowCurriculum
        {
            get
            {
                if (CurrentWorkflow == BOTraining.WorkflowType.Push) return true;
                if (Area == null) return false;
                return Area.Split(';')[0].Equals("1");
            }
        }

        /// <summary>
        /// Reads the second part of Area, so Area must hold both parts. Push never shows in the
        /// catalog, while a null Area defaults to shown. SaveDataToDatabase copies this value into
        /// IsAvailableForEduCatalog.
        /// </summary>
        public bool AreaShowCatalog
        {
            get
            {
                if (CurrentWorkflow == BOTraining.WorkflowType.Push) return false;
                if (Area == null) return true;
                return Area.Split(';')[1].Equals("1");
            }
        }

        public bool OnlyQualifiedTrainersAllowed
        {
            get
            {
                return _onlyQualifiedTrainersAllowed;
            }
            set
            {
                if (_onlyQualifiedTrainersAllowed != value)
                {
                    _onlyQualifiedTrainersAllowed = value;
                    ChangeDetected();
                }
            }
        }

        public Nullable<System.Guid> EventFeedbackId
        {
            get
            {
                return _eventFeedbackId;
            }
            set
            {
                if (_eventFeedbackId != value)
                {
                    ChangeDetected();
                    _eventFeedbackId = value;
                }
            }
        }

        public Nullable<int> EventFeedbackStartWeeks
        {
            get
            {
                return _eventFeedbackStartWeeks;
            }
            set
            {
                if (_eventFeedbackStartWeeks != value)
                {
                    ChangeDetected();
                }
                _eventFeedbackStartWeeks = value;
            }
        }

        public Nullable<int> EventFeedbackRepeatWeeks
        {
            get
            {
                return _eventFeedbackRepeatWeeks;
            }
            set
            {
                if (_eventFeedbackRepeatWeeks != value)
                {
                    ChangeDetected();
                }
                _eventFeedbackRepeatWeeks = value;
            }
        }

        public Nullable<int> EventFeedbackEndMonths
        {
            get
            {
                // A stored 0 reads as null, so 0 and no value both mean no end limit; for example
                // a row value of 0 yields null here and is then saved as null.
                return _eventFeedbackEndMonths == 0 ? null : _eventFeedbackEndMonths;
            }
            set
            {
                if (_eventFeedbackEndMonths != value)
                {
                    ChangeDetected();
                }
                _eventFeedbackEndMonths = value;
            }
        }

        [NotViewEquatable]
        public string DocumentTitle
        {
            get
            {
                return _documentTitle;
            }
            set
            {
                if (_documentTitle != value)
                {
                    ChangeDetected();
                    _documentTitle = value;
                }
            }
        }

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

        public System.Drawing.Color CalendarColor
        {
            get
            {
                return _calendarColor;
            }
            set
            {
                if (_calendarColor != value)
                {
                    ChangeDetected();
                    _calendarColor = value;
                }
            }
        }

        public List<Guid> AssignedMandators
        {
            // No setter; callers and LoadDataFromDatabase change the list itself, and
            // SaveDataToDatabase may fill it with every active mandator.
            get { return _assignedMandators; }
        }

        public Guid InvitationMailTemplateId
        {
            get { return _invitationMailTemplateId; }
            set {
                if (_invitationMailTemplateId != value)
                {
                    ChangeDetected();
                    _invitationMailTemplateId = value;
                }
            }
        }

        public Guid? ProtocolTypeId
        {
            get
            {
                return _protocolTypeId;
            }
            set
            {
                if (_protocolTypeId != value)
                {
                    ChangeDetected();
                    _protocolTypeId = value;
                }
            }
        }

        [NotViewEquatable]
        public int? ProtocolTypeVersion
        {
            get
            {
                return _protocolTypeVersion;
            }
            set
            {
                if (_protocolTypeVersion != value)
                {
                    ChangeDetected();
                    _protocolTypeVersion = value;
                }
            }
        }

        public List<Guid> MainFocusIds
        {
            get { return _mainFocusIds; }
            set
            {
                // The check compares references, so assigning a new list with the same ids still
                // flags a change, while changes made in place do not reach this setter.
                if (_mainFocusIds != value)
                {
                    ChangeDetected();
                    _mainFocusIds = value;
                }
            }
        }

        public List<Guid> SubjectIds
        {
            get { return _subjectIds; }
            // The check compares references, like MainFocusIds; LoadDataFromDatabase assigns the
            // field directly, so loading does not flag a change through this setter.
            set
            {
                if (_subjectIds != value)
                {
                    ChangeDetected();
                    _subjectIds = value;
                }
            }
        }

        public int? MaxEventDurationDays
        {
            get
            {
                return _maxEventDurationDays;
            }
            set
            {
                if (_maxEventDurationDays != value)
                {
                    ChangeDetected();
                    _maxEventDurationDays = value;
                }
            }
        }

        public string Objective
        {
            get
            {
                return _objective;
            }
            set
            {
                if (_objective != value)
                {
                    ChangeDetected();
                    _objective = value;
                }
            }
        }

        [NotViewEquatable]
        public Right DistributedGlobalRight => Right.View;
        [NotViewEquatable]
        public Dictionary<Guid, Right> DistributedOrganisationUnitsRights => new Dictionary<Guid, Right>();
        public bool AllowReservation
        {
            get
            {
                return _allowReservation;
            }
            set
            {
                if (_allowReservation != value)
                {
                    ChangeDetected();
                    _allowReservation = value;
                }
            }
        }
        /// <summary>
        /// Stores the current global right in OriginalGlobalRight before replacing it, then sets
        /// View and clears the unit permissions. This must run only once per load, or the stored
        /// right would already be View.
        /// </summary>
        public void SetAuthorizationOfDistributedItem()
        {
            OriginalGlobalRight = Authorization.Global;
            Authorization.Global = DistributedGlobalRight;
            Authorization.OrganisationUnitsPermissions = DistributedOrganisationUnitsRights;
        }

        /// <summary>
        /// Both constructors set the item type to Training; the second passes a version through to
        /// the base model.
        /// </summary>
        public TrainingTitleModel() { ItemType = ItemType.Training; }
        public TrainingTitleModel(int version) : base(version) { ItemType = ItemType.Training; }

        /// <summary>
        /// Loads the base item first, then this title's own fields; a model without an Id keeps its
        /// defaults apart from what the base loads.
        /// </summary>
        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            base.LoadDataFromDatabase(currentUser);

            if (Id != null)
            {
                // Reads the row for this Id and Version; the casts below assume mandator_id,
                // workflow and isAvailableForEduCatalog are never DBNull.
                DataRow titleRow = BOTraining.SelectTitle(Id.Value, Version);
                MandatorId = (System.Guid)titleRow["mandator_id"];
                // The base field _createdByMandator is set to the owning mandator read from the
                // row.
                _createdByMandator = MandatorId;

                // With multi-mandator trainings on, a title owned by another mandator gets the
                // distributed View rights. The original right is kept for the save.
                if (currentUser.Mandator.TrainingsMultiMandator && MandatorId != currentUser.Mandator.Id)
                {
                    SetAuthorizationOfDistributedItem();
                }
                Contents = titleRow["contents"].ToString();
                Target = titleRow["target"].ToString();
                IsWaitingListAutomaticallyAdvanced = CommonHelper.GetBool(titleRow["isWaitingListAutomaticallyAdvanced"], false);
                Approach = titleRow["approach"].ToString();
                Participants = titleRow["participants"].ToString();
                ParticipantCount = titleRow["participantCount"].ToString();
                Duration = titleRow["duration"].ToString();
                DurationMinutes = CommonHelper.GetInt(titleRow["durationMinutes"]);
                Trainers = titleRow["trainers"].ToString();
                // Set on the field because OldCosts has no setter.
                _oldCosts = titleRow["oldCosts"].ToString();
                Objective = titleRow["objective"].ToString();
                EndFeedbackReminderMonths = CommonHelper.GetInt(titleRow["endFeedbackReminderMonths"]);
                EventFeedbackId = CommonHelper.GetGuidNullable(titleRow["eventFeedback_id"]);
                EventFeedbackStartWeeks = CommonHelper.GetInt(titleRow["eventFeedbackStartWeeks"]);
                EventFeedbackRepeatWeeks = CommonHelper.GetInt(titleRow["eventFeedbackRepeatWeeks"]);
                EventFeedbackEndMonths = CommonHelper.GetInt(titleRow["eventFeedbackEndMonths"]);

                // A null test_id leaves no feedback, and otherwise the value's text is parsed as a
                // Guid.
                if (titleRow["test_id"] is DBNull)
                {
                    FeedbackId = null;
                }
                else
                {
                    FeedbackId = new System.Guid(titleRow["test_id"].ToString());
                }

                Department = titleRow["department"] is DBNull ? null : titleRow["department"].ToString();
                // Builds the two-part Area that AreaShowCurriculum and AreaShowCatalog parse. The
                // first part is the showInCurriculum value as text, and the second is "1" or "0"
                // from the catalog flag. For example, a showInCurriculum of 1 and a catalog flag
                // of false give "1;0".
                Area = string.Format("{0};{1}", titleRow["showInCurriculum"], (bool)titleRow["isAvailableForEduCatalog"] ? "1" : "0");
                TypeId = titleRow.IsNull("trainingType_id") ? null : (BOTraining.EventType?)(int)titleRow["trainingType_id"];
                MailAddresses = titleRow["notificationMailAddresses"].ToString();
                CurrentWorkflow = (BOTraining.WorkflowType)titleRow["workflow"];
                // A null isArchived reads as not archived, and any value above 0 reads as
                // archived.
                IsArchived = !titleRow.IsNull("isArchived") && (int)titleRow["isArchived"] > 0;
                MaxEventDurationDays = titleRow["maxEventDurationDays"] != DBNull.Value ? (int?)titleRow["maxEventDurationDays"] : null;
                // The color is stored as an ARGB int; a null becomes Color.Empty, and the save
                // turns Empty back into null.
                CalendarColor = titleRow.IsNull("calendarColor") ? System.Drawing.Color.Empty : System.Drawing.Color.FromArgb((int)titleRow["calendarColor"]);
                InvitationMailTemplateId = CommonHelper.GetGuid(titleRow["invitationMailTemplate_id"]);
                ProtocolTypeId = CommonHelper.GetGuidNullable(titleRow["protocolType_id"]);
                ProtocolTypeVersion = titleRow.GetColumnValue("protocolType_version", default(int?));
                // Only a stored value of exactly 1 enables the restriction; null falls back to 0,
                // which reads as false.
                OnlyQualifiedTrainersAllowed = CommonHelper.GetInt(titleRow["onlyQualifiedTrainersAllowed"], 0) == 1;
                AllowReservation = CommonHelper.GetBool(titleRow["allowReservation"], false);

                // Annotations are loaded after the scalar fields, before the related id lists.
                LoadAnnotations(currentUser);

                var mandatorId = Guid.Empty;
                // Each returned row's mandator_id is added to the existing AssignedMandators list.
                // A null table leaves the list unchanged.
                var assignedMandators = BOTraining.SelectNeededSeats(mandatorId, Id.Value);
                if (assignedMandators != null)
                {
                    _assignedMandators.AddRange(assignedMandators.AsEnumerable().Select(mandator => mandator.Field<Guid>("mandator_id")));
                }

                var mainFocusIds = BOTraining.GetTrainingTitleMainFocuses(Id.Value);
                if (mainFocusIds != null)
                {
                    MainFocusIds.AddRange(mainFocusIds.AsEnumerable().Select(mainFocus => mainFocus.Field<Guid>("id")));
                    // The snapshot is a separate copy taken after filling, so later edits to
                    // MainFocusIds leave it unchanged.
                    _originalMainFocusIds.AddRange(MainFocusIds);
                }

                // Unlike the two lists above, the subject list is replaced rather than appended.
                // It is read for the loaded Version and built from each relation's RelatedId.
                _subjectIds = BOTraining.GetSubjectsByTrainingTitle(Id.Value, Version).Select(relation => relation.RelatedId).ToList();
            }
        }
        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            // Carriage returns, line feeds and tabs are removed from a local copy only, and
            // MailAddresses keeps its text. Two addresses on separate lines with no separator are
            // joined with nothing between them.
            var mails = MailAddresses;
            if (!string.IsNullOrEmpty(mails))
            {
                mails = mails.Replace("\n", "");
                mails = mails.Replace("\r", "");
                mails = mails.Replace("\t", "");
            }

            var mappedModel = Veldabex.BizObjects.Mapper.DTO.ItemMapper.MapViewToDto(this, currentUser.MandantId);
            // A failed mapping stops the save before anything is written, so the Value read below
            // only runs after a successful mapping.
            if (mappedModel.Failure)
            {
                throw new Exception("Error mapping ItemModel to DTO in TrainingTitelModel");
            }
            var trainingTitle = mappedModel.Success ? mappedModel.Value : null;
            trainingTitle.ItemTypeId = (int)ItemType.Training;
            // Taken from AreaShowCatalog so that the Push rule and the null default also apply to
            // the stored catalog flag.
            trainingTitle.IsAvailableForEduCatalog = AreaShowCatalog;

            // owner was not necessarily set when dto was created
            trainingTitle.RightGlobal = (int)Authorization.Global;
            trainingTitle.OwnerId = Authorization.NewOwnerId;

            // A null Id means a new title: CreateTitle returns the new Id, which every later step
            // in this method uses.
            if (Id == null)
            {
                // EndFeedbackReminderMonths is passed only when a feedback test is set; the event
                // feedback values are passed as they are.
                Id = BOTraining.CreateTitle(currentUser.MandantId, CurrentWorkflow, trainingTitle, Contents,
                                              Target, Approach, Participants, ParticipantCount, Duration, Trainers, FeedbackId, Department,
                                              TypeId, CalendarColor.IsEmpty ? (int?)null : CalendarColor.ToArgb(), AreaShowCurriculum, IsArchived, currentUser.UserId,
                                              Objective, mails, InvitationMailTemplateId, MaxEventDurationDays, ProtocolTypeId, ContactInformation,
                                              OnlyQualifiedTrainersAllowed, IsWaitingListAutomaticallyAdvanced, FeedbackId == null ? (int?)null : EndFeedbackReminderMonths, AllowReservation, EventFeedbackId, EventFeedbackStartWeeks, EventFeedbackRepeatWeeks, EventFeedbackEndMonths, DurationMinutes);

                // For a new multi-mandator title with no mandators chosen, every active mandator
                // is assigned before the assignment is written.
                if (currentUser.Mandator.TrainingsMultiMandator)
                {
                    if (AssignedMandators.Count == 0)
                    {
                        foreach (DataRow activeMandator in BOMandator.GetActiveMandators().Rows)
                        {
                            AssignedMandators.Add((Guid)activeMandator["id"]);
                        }
                    }
                    BOTraining.ApplyMandatorsToTrainingTitle(Id.Value, AssignedMandators);
                }
            }
            else
            {
                // Restores the right held before the distributed View replaced it, so updating
                // another mandator's title keeps its real global right.
                trainingTitle.RightGlobal = (int)(OriginalGlobalRight ?? Authorization.Global);
                trainingTitle.OwnerId = Authorization.NewOwnerId;

                // Same fields as the create call. The three event feedback timings are sent as
                // null unless an event feedback is set, and the reminder months are sent as null
                // unless a feedback test is set.
                BOTraining.ChangeTitle(trainingTitle, Contents,
                                              Target, Approach, Participants, ParticipantCount, Duration, Trainers, FeedbackId, Department,
                                              TypeId, null, CalendarColor.IsEmpty ? (int?)null : CalendarColor.ToArgb(), AreaShowCurriculum, IsArchived, currentUser, MainVersion,
                                              InvitationMailTemplateId, MaxEventDurationDays, ProtocolTypeId, Objective, mails, null, OnlyQualifiedTrainersAllowed, IsWaitingListAutomaticallyAdvanced, FeedbackId == null ? (int?)null : EndFeedbackReminderMonths, AllowReservation, EventFeedbackId,
                                              EventFeedbackId == null ? (int?)null : EventFeedbackStartWeeks,
                                              EventFeedbackId == null ? (int?)null : EventFeedbackRepeatWeeks,
                                              EventFeedbackId == null ? (int?)null : EventFeedbackEndMonths, DurationMinutes);
            }

            // These steps run after both create and update; ApplyMandatorsToTrainingTitle runs on
            // every save, so a new multi-mandator title gets it twice.
            SaveAnnotations(currentUser);
            SaveExcludedRatingCategories();
            BOTraining.ApplyMandatorsToTrainingTitle(Id.Value, AssignedMandators);
            SaveContactInfo(MandatorId);

            bool mainFocusesModified = false;

            // Deleting MainFocuses
            List<Guid> removedMainFocusIds = _originalMainFocusIds.Except(MainFocusIds).ToList();
            if (removedMainFocusIds.Count > 0)
            {
                BOTraining.RemoveMainFocusesFromTrainingTitle(Id.Value, removedMainFocusIds);
                mainFocusesModified = true;
            }
            // Adding MainFocuses
            List<Guid> newMainFocusIds = MainFocusIds.Except(_originalMainFocusIds).ToList();
            if (newMainFocusIds.Count > 0)
            {
                BOTraining.ApplyMainFocusesToTrainingTitle(Id.Value, newMainFocusIds);
                mainFocusesModified = true;
            }

            if (mainFocusesModified) BOTraining.UpdateTrainingTitleMainFocuses(Id.Value);

            // When the subject update creates a new version, the model follows it so that later
            // loads read that version.
            BOTraining.UpdateTrainingTitleSubjects(Id.Value, SubjectIds, out int? newVersion);
            if (newVersion.HasValue)
            {
                Version = newVersion;
            }

            SaveAssignments(currentUser);

            // Target groups in the original model but missing now are removed first; with no
            // original model nothing is removed here.
            var removedList = new List<int>();
            if (_originalModel != null)
            {
                removedList =
                    (_originalModel as ItemModel)
                        .RecertificationExcludedTargetGroups.Except(RecertificationExcludedTargetGroups).ToList();
            }
            if (removedList.Count > 0)
                BOItems.RemoveRecertificationExcludedTargetGroups(Id.Value, removedList);
            // With no certification, or a defined period with no override span (null or 0), every
            // remaining excluded group is removed.
            if (((CertificationType == CertificationType.None) || (CertificationType == CertificationType.DefinedPeriod && (StatusOverrideSpanMonths == null || StatusOverrideSpanMonths == 0)))
                && RecertificationExcludedTargetGroups.Count > 0)
            {
                BOItems.RemoveRecertificationExcludedTargetGroups(Id.Value, RecertificationExcludedTargetGroups);
            }
            else if ((_originalModel != null && !ValueEquality.AreListsEqual((_originalModel as ItemModel).RecertificationExcludedTargetGroups, RecertificationExcludedTargetGroups, false))
                  || RecertificationExcludedTargetGroups.Count > 0)
                BOItems.ApplyRecertificationExcludedTargetGroups(Id.Value, RecertificationExcludedTargetGroups);

            // With no original model the comparison is against null, so permissions are written
            // whenever the two dictionaries are not judged equal.
            if (!ValueEquality.AreDictionariesEqual(Authorization.OrganisationUnitsPermissions, (_originalModel as ItemModel)?.Authorization.OrganisationUnitsPermissions))
            {
                BOItems.SaveItemOUPermissions(Id.Value, Authorization.OrganisationUnitsPermissions, currentUser.MandantId);

                // Cascade changes to training events
                if (_originalModel != null)
                {
                    // Units taken out of the title's permissions are also removed from each event
                    // of this title, so events do not keep rights the title no longer grants.
                    var removedTitleOUPermisions = (_originalModel as ItemModel).Authorization.OrganisationUnitsPermissions.Keys.Except(Authorization.OrganisationUnitsPermissions.Keys);
                    if (removedTitleOUPermisions.Any())
                    {
                        // Selects the events of this title (Id) for the current user's mandator
                        // and workflow; the result decides which events get their unit permissions
                        // pruned.
                        var trainingEvents = BOTraining.SelectEventsSimple(currentUser.MandantId, currentUser.Mandator.TrainingsMultiMandator, currentUser.UserId, CurrentWorkflow, null, null, Id, null,
                            new List<Guid>(), false, new List<int>(), currentUser.HasFunction(Function.SeeAllTrainingsWithLimitedView), false, false, false, false, false, false, false, DateTime.Now, null);

                        if (trainingEvents.Rows.Count > 0)
                        {
                            foreach (DataRow trainingEvent in trainingEvents.Rows)
                            {
                                Guid eventId = CommonHelper.GetGuid(trainingEvent["id"]);
                                var overriddenOrgUnits = BOItems.GetAssignedItemOrganisationUnitsPermissions(eventId, null, currentUser.MandantId);
                                // If the permission lookup for one event fails, the error is
                                // logged and the loop goes on with the next event.
                                if (overriddenOrgUnits.Success)
                                {
                                    // check if removed owner units are present, if so, remove them
                                    if (overriddenOrgUnits.Value.Keys.Any(k => removedTitleOUPermisions.Contains(k)))
                                    {
                                        // Only the removed unit keys are dropped, and the event's
                                        // other unit rights are kept unchanged.
                                        var filteredEntries = overriddenOrgUnits.Value.Where((KeyValuePair<Guid, Right> entry) => !removedTitleOUPermisions.Contains(entry.Key)).ToDictionary(entry => entry.Key, entry => entry.Value);
                                        BOItems.SaveItemOUPermissions(CommonHelper.GetGuid(trainingEvent["id"]), filteredEntries, currentUser.MandantId);
                                    }
                                }
                                else
                                {
                                    log.Error($"Error trying to get training event '{CommonHelper.GetGuid(trainingEvent["id"])}' OU permissions. {overriddenOrgUnits.Error}");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records whether the title is new before the base save, because Id holds a value once
        /// that save has run.
        /// </summary>
        public override void Save(AppUser currentUser)
        {
            bool isNew = Id == null;
            base.Save(currentUser);
           
            if (isNew)
            {
                // The creation mail goes to the current user in that user's language, and its
                // placeholders come from the new title's context and the acting user.
                string mailKey = "AdminTool.Inhalt.Trainings.TrainingTitle.CREATE";
                var context = new TrainingTitleContext(currentUser.MandantId, Id.Value, Title, currentUser.LogonName, currentUser.UserId);
                var recipient = new MailRecipient { LanguageId = currentUser.LanguageId };
                var placeholders = new MessagePlaceholderCombiner<ITrainingTitleContext>(context, new TrainingTitleMailFactory(), new ActionExecutingUser());

                var mailSender = new CoordinatedMailSender(mailKey, context, placeholders, null, null);
                mailSender.SendEmail(recipient, null, null, null, null, null);
            }
        }
    }
}
