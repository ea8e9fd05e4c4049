/*
 * Builds, edits, checks and saves a single agenda entry of a training event, and sends the mails
 * that announce booked or canceled training rooms. Entries are created from database rows by
 * ConvertFromDataRow, since loading one entry on its own always throws. Most property setters call
 * ChangeDetected only when the new value differs, but Removed flags a change only when set to true
 * and the private DurationNoTrack flags none. Duration also drives the derived course units,
 * credit points, education time and end time. Validate collects every rule broken against the
 * event's protocol, and SaveDataToDatabase writes through BOTrainingAgendaDayEntry and logs a
 * create, delete or edit action. The two SaveProcess mail methods read the current training and
 * user from thread-static fields and log any failure instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using System.ComponentModel.DataAnnotations;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.BizObjects.Mail.Placeholders;
using Veldabex.BizObjects.Mail;
using static Veldabex.BizObjects.Mail.AppointmentMailsICS;
using Veldabex.BizObjects.Mail.MailObjects;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.Core.Enums;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    public partial class TrainingEventModel :ItemModel, ICloneable, IRelatedAuthorization
    {
        public partial class TrainingEventAgendaEntry : AbstractModelBase<Guid>
        {
            /// <summary>
            /// Maps one row to an entry and sets the backing fields directly, so no setter runs its
            /// change detection and a freshly loaded entry is not flagged as changed. A column that
            /// is absent from the row's table is skipped, so the field keeps whatever the
            /// constructor gave it.
            /// </summary>
            public static TrainingEventAgendaEntry ConvertFromDataRow(DataRow row)
            {
                TrainingEventAgendaEntry agendaEntry = null;

                // A null row gives a null result rather than an empty entry, so callers must check
                // for null.
                if (row != null)
                {
                    // Manual is only the starting type; a Type column in the row replaces it
                    // below.
                    agendaEntry = new TrainingEventAgendaEntry(AgendaType.manual);
                    // Checking the column first lets this one method accept result sets that
                    // select only some of the columns.
                    if (row.Table.Columns.Contains(Columns.Id))
                    {
                        agendaEntry.Id = CommonHelper.GetGuidNullable(row[Columns.Id]);
                    }

                    if (row.Table.Columns.Contains(Columns.GridIdentifier))
                    {
                        // Falls back to a new random Guid when the value cannot be read, so every
                        // converted entry still gets an id the grid can tell apart from the
                        // others.
                        agendaEntry._tempId = CommonHelper.GetGuid(row[Columns.GridIdentifier], Guid.NewGuid());
                    }

                    if (row.Table.Columns.Contains(Columns.Type))
                    {
                        // The Type column text is parsed into AgendaType. A row whose text matches
                        // no enum member depends on how CommonHelper.ParseEnum handles it.
                        agendaEntry._type = CommonHelper.ParseEnum<AgendaType>(row[Columns.Type].ToString(), true);
                    }

                    if (row.Table.Columns.Contains(Columns.TopicId))
                    {
                        agendaEntry._topic_id = CommonHelper.GetGuidNullable(row[Columns.TopicId]);
                    }
                    if (row.Table.Columns.Contains(Columns.ContentId))
                    {
                        agendaEntry._content_id = CommonHelper.GetGuidNullable(row[Columns.ContentId]);
                    }
                    
                    if (row.Table.Columns.Contains(Columns.Competence))
                    {
                        // This pattern, used for every text column, turns DBNull into an empty
                        // string, so these fields are never null after conversion.
                        agendaEntry._competence = row[Columns.Competence] != DBNull.Value ? row[Columns.Competence].ToString() : string.Empty;
                    }
                    
                    if (row.Table.Columns.Contains(Columns.Duration))
                    {
                        // Goes through DurationNoTrack so the course units are worked out from the
                        // loaded duration without flagging a change.
                        agendaEntry.DurationNoTrack = CommonHelper.GetInt(row[Columns.Duration], 0);
                    }
                    if (row.Table.Columns.Contains(Columns.OrderId))
                    {
                        // A missing or unreadable order id becomes -1, which keeps it apart from
                        // any real position.
                        agendaEntry._orderId = CommonHelper.GetInt(row[Columns.OrderId], -1);
                    }

                    if (row.Table.Columns.Contains(Columns.Content))
                    {
                        agendaEntry._content = row[Columns.Content] != DBNull.Value ? row[Columns.Content].ToString() : string.Empty;
                    }
                    if (row.Table.Columns.Contains(Columns.IsScoreable))
                    {
                        // A missing or unreadable flag counts as scorable. A pause still reports
                        // IsScorable false through the getter.
                        agendaEntry._isScoreable = CommonHelper.GetBool(row[Columns.IsScoreable], true);
                    }
                    if (row.Table.Columns.Contains(Columns.Media))
                    {
                        agendaEntry._media = row[Columns.Media] != DBNull.Value ? row[Columns.Media].ToString() : string.Empty;
                    }
                    if (row.Table.Columns.Contains(Columns.Method))
                    {
                        agendaEntry._method = row[Columns.Method] != DBNull.Value ? row[Columns.Method].ToString() : string.Empty;
                    }
                    if (row.Table.Columns.Contains(Columns.StartTime))
                    {
                        // StartTime is stored as a time of day, and EndTime is derived from it
                        // together with the duration.
                        agendaEntry._startTime = DbUtil.GetColumnValue<TimeSpan>(row, Columns.StartTime);
                    }
                    if (row.Table.Columns.Contains(Columns.Target))
                    {
                        agendaEntry._target = row[Columns.Target] != DBNull.Value ? row[Columns.Target].ToString() : string.Empty;
                    }
                    if (row.Table.Columns.Contains(Columns.Topic))
                    {
                        agendaEntry._topic = row[Columns.Topic] != DBNull.Value ? row[Columns.Topic].ToString() : string.Empty;
                    }
                }

                return agendaEntry;
            }

            /// <summary>
            /// The agenda kinds. Pause entries are never scorable, and pause, welcome and farewell
            /// entries skip the protocol's media and method checks. Template and manual entries
            /// each have their own required fields in Validate.
            /// </summary>
            public enum AgendaType
            {
                template,
                manual,
                pause,
                welcome,
                farewell

            }

            /// <summary>
            /// Column names shared by the row conversion and the data layer. Changing a value here
            /// changes which column ConvertFromDataRow looks for.
            /// </summary>
            public class Columns
            {
                public static readonly string Id = "id";
                public static readonly string AgendaId = "agendaDay_id";
                public static readonly string OrderId = "orderId";
                public static readonly string Duration = "duration";
                public static readonly string Type = "type";
                public static readonly string TopicId = "topic_id";
                public static readonly string Topic = "topic";
                public static readonly string ContentId = "content_id";
                public static readonly string Competence = "competence";
                public static readonly string Content = "content";
                public static readonly string Target = "target";
                public static readonly string Method = "method_codeKey";
                public static readonly string Media = "media";
                public static readonly string IsScoreable = "isScoreable";
                public static readonly string StartTime = "startTime";
                public static readonly string EndTime = "endTime";
                public static readonly string Score = "score";
                public static readonly string EducationTime = "educationTime";
                public static readonly string CourseUnits = "courseunits";
                public static readonly string GridIdentifier = "gridIdenditifier";
                public static readonly string ChangedState = "hasChanged";
            }
            protected override void LoadDataFromDatabase(AppUser currentUser)
            {
                // Always throws, because an entry is only loaded as part of its training event
                // through ConvertFromDataRow.
                throw new Exception("Loading single Entry not allwed du of TrainingEvent");
            }
            public bool Removed
            {
                get { return _removed; }
                // Only setting true flags a change, so clearing the flag again does not by itself
                // mark the entry as changed.
                set { _removed = value; if (value == true) { this.ChangeDetected(); }; }
            }
            protected override void SaveDataToDatabase(AppUser currentUser)
            {
                // Read before the save call, so choosing between the create log and the edit or
                // delete log depends on whether the entry had an Id when saving began.
                var newItem = !Id.HasValue;

                BOTrainingAgendaDayEntry.Save(this, currentUser.UserId);

                if (newItem)
                {
                    currentUser.LogAction(EnumAction.ActNewTrainingAgendaEntry, "New training agenda entry created.");
                }
                else
                {
                    // The delete log is only reached for entries that already had an Id. An entry
                    // that is new and also removed is logged as created.
                    if (Removed)
                    {
                        currentUser.LogAction(EnumAction.ActDeleteTrainingAgendaEntry, String.Format("Training agenda entry '{0}' deleted.", this.Id.Value.ToString()));
                    }
                    else
                    {
                        currentUser.LogAction(EnumAction.ActEditTrainingAgendaEntry, String.Format("Training agenda entry '{0}' edited.", this.Id.Value.ToString()));
                    }
                }
            }
            public AgendaType Type
            {
                get { return _type; }
            }

            public TimeSpan EndTime
            {
                // TimeSpan normalizes minutes past 59. A start of 09:30 with a duration of 90
                // gives TimeSpan(9, 120, 0), which is 11:30. A start of 23:00 with 120 minutes
                // gives 1.01:00, which fails the 24-hour check in Validate. The days and
                // milliseconds of StartTime are not carried over.
                get { return new TimeSpan(StartTime.Hours, StartTime.Minutes + _duration, StartTime.Seconds); }
            }

            public TimeSpan StartTime
            {
                get { return _startTime; }
                internal set { _startTime = value; }
            }

            public int OrderId
            {
                get
                {
                    return _orderId;
                }
                set
                {
                    // Like the other tracked setters, this flags a change only when the value
                    // really differs, so assigning the same value again leaves the entry
                    // unchanged.
                    if (_orderId != value)
                    {
                        ChangeDetected();
                    }
                    _orderId = value;
                }
            }

            /// <summary>
            /// Returns the units that DurationNoTrack last worked out, or null whenever the entry
            /// is not scorable, which is always the case for a pause.
            /// </summary>
            public float? CourseUnits
            {
                get
                {
                    if (IsScorable)
                    {
                        return _courseUnits;
                    }
                    return null;
                }
            }

            /// <summary>
            /// The same value as CourseUnits under another name, so it is also null for entries
            /// that are not scorable.
            /// </summary>
            public float? CreditPoints
            {
                get
                {
                    return CourseUnits;
                }
            }

            public string EducationTime
            {
                get
                {
                    if (IsScorable)
                    {
                        // The duration formatted by CommonHelper.GetDurationString. It is null,
                        // not an empty string, when the entry is not scorable.
                        return CommonHelper.GetDurationString(this.Duration, true);
                    }
                    return null;
                }
            }
            public int Duration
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
                    }
                    // The comparison runs against the old _duration before DurationNoTrack
                    // overwrites it, so a real change is both flagged and passed on to the course
                    // units.
                    this.DurationNoTrack = value;
                }
            }

            /// <summary>
            /// Write-only setter that stores the duration and works out the course units again,
            /// without change detection. Both ConvertFromDataRow and the public Duration setter use
            /// it.
            /// </summary>
            private int DurationNoTrack
            {
                set
                {
                    this._duration = value;
                    var courseUnitResult = CalculateCourseUnits(value.ToString());
                    // The stored course units are only replaced when the calculation gives a
                    // value, so a null result keeps the earlier figure.
                    if (courseUnitResult != null)
                    {
                        this._courseUnits = courseUnitResult.Value;
                    }
                }
            }

            /// <summary>
            /// Credit points and course units share one formula, so this only forwards to
            /// CalculateCourseUnits.
            /// </summary>
            public static float? CalculateCreditPoints(string duration)
            {
                return CalculateCourseUnits(duration);
            }

            /// <summary>
            /// Returns null for a null, empty or unparsable string. The text is parsed with
            /// float.TryParse, which follows the current culture's number format.
            /// </summary>
            public static float? CalculateCourseUnits(string duration)
            {
                float? courseUnits = null;
                float duration_value;
                if (!string.IsNullOrEmpty(duration) && float.TryParse(duration, out duration_value))
                {
                    courseUnits = duration_value / DURATION_UNIT;
                    // Multiplying by 10, casting to int and dividing by 10 keeps one decimal, cut
                    // toward zero rather than rounded. A quotient of 2.57 becomes 2.5, and -1.37
                    // becomes -1.3.
                    var result = (int)(courseUnits * 10);
                    courseUnits = result / 10f;
                }
                return courseUnits;
            }

            public bool IsScorable
            {
                get
                {
                    // A pause is never scorable, whatever the stored flag says.
                    return Type != AgendaType.pause && _isScoreable;
                }
                set
                {
                    // On a pause the setter does nothing at all: the flag is not stored and no
                    // change is flagged.
                    if (Type != AgendaType.pause)
                    {
                        if (_isScoreable != value)
                        {
                            ChangeDetected();
                        }
                        _isScoreable = value;
                    }
                }
            }

            public string Content
            {
                get
                {
                    return _content;
                }
                set
                {
                    // String != compares the contents with ordinal equality, so null and an empty
                    // string count as different and assigning one over the other flags a change.
                    if (_content != value)
                    {
                        ChangeDetected();
                    }
                    _content = value;
                }
            }

            public string Method
            {
                get
                {
                    return _method;
                }
                set
                {
                    if (_method != value)
                    {
                        ChangeDetected();
                    }
                    _method = value;
                }
            }
            public Guid? ContentId
            {
                get
                {
                    return _content_id;
                }
                set
                {
                    // Lifted Guid? comparison, so going from null to a Guid, or from a Guid to
                    // null, also flags a change.
                    if (_content_id != value)
                    {
                        ChangeDetected();
                    }
                    _content_id = value;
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
                    }
                    _target = value;
                }
            }

            public string Competence
            {
                get
                {
                    return _competence;
                }
                set
                {
                    if (_competence != value)
                    {
                        ChangeDetected();
                    }
                    _competence = value;
                }
            }

            public string Media
            {
                get
                {
                    return _media;
                }
                set
                {
                    if (_media != value)
                    {
                        ChangeDetected();
                    }
                    _media = value;
                }
            }

            public string Topic
            {
                get
                {
                    return _topic;
                }
                set
                {
                    if (_topic != value)
                    {
                        ChangeDetected();
                    }
                    _topic = value;
                }
            }

            public Guid? TopicId
            {
                get
                {
                    return _topic_id;
                }
                set
                {
                    if (_topic_id != value)
                    {
                        ChangeDetected();
                    }
                    _topic_id = value;
                }
            }

            /// <summary>
            /// Collects every broken rule instead of stopping at the first one. Each result names
            /// the property it belongs to through ValidationProperties. The protocol may be null,
            /// and then only the checks that do not need it run.
            /// </summary>
            public IEnumerable<ValidationResult> Validate(ProtocolTypeModel protocol, ValidationContext validationContext, Mandator mandator)
            {
                List<ValidationResult> validationResult = new List<ValidationResult>();

                // The limit is exclusive, so an entry that ends exactly at 24:00 passes.
                if (this.EndTime.TotalHours > 24)
                {
                    validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.EndDateOverflow"), new List<string> { ValidationProperties.Duration.ToString() }));
                }

                // Media and method are only required for template and manual entries, and only
                // when a protocol is given that asks for them.
                if (protocol != null && Type != TrainingEventAgendaEntry.AgendaType.pause && Type != TrainingEventAgendaEntry.AgendaType.welcome && Type != TrainingEventAgendaEntry.AgendaType.farewell)
                {
                    if (protocol.MediaEntryRequired && string.IsNullOrEmpty(this._media))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.MediaMandatory"), new List<string> { ValidationProperties.Media.ToString() }));
                    }

                    if (protocol.MethodEntryRequired && string.IsNullOrEmpty(this._method))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.MethodMandatory"), new List<string> { ValidationProperties.Method.ToString() }));
                    }
                }

                if (Type == AgendaType.template)
                {
                    // A template entry needs both a topic and a content reference, and Guid.Empty
                    // counts as missing for each of them. Both failures can be reported together.
                    if (!this.TopicId.HasValue || (this.TopicId.HasValue && this.TopicId.Value == Guid.Empty))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.TopicMandatory"), new List<string> { ValidationProperties.Topic.ToString() }));
                    }

                    if (!this.ContentId.HasValue || (this.ContentId.HasValue && this.ContentId.Value == Guid.Empty))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.ContentMandatory"), new List<string> { ValidationProperties.Content.ToString() }));
                    }
                }
                if (Type == AgendaType.manual)
                {
                    if (string.IsNullOrEmpty(this.Content))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.ContentMandatory"), new List<string> { ValidationProperties.Content.ToString() }));
                    }

                    if (protocol != null && protocol.ManualAgendaPointScorable && string.IsNullOrEmpty(this.Target))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.TargetMandatory"), new List<string> { ValidationProperties.Target.ToString() }));
                    }

                    // For manual entries either a TopicId or a free-text Topic will do. Here any
                    // TopicId value, including Guid.Empty, passes the check.
                    if (!TopicId.HasValue && string.IsNullOrEmpty(this.Topic))
                    {
                        validationResult.Add(new ValidationResult(mandator.ResourceString("AdminTool.Inhalt.Trainings.TrainingAgendaEntry.Validation.Error.TopicMandatory"), new List<string> { ValidationProperties.Topic.ToString() }));
                    }
                }
                return validationResult;
            }

            /// <summary>
            /// The names of these members become the member names on each ValidationResult through
            /// ToString, so renaming one changes the member that the error is reported against.
            /// </summary>
            public enum ValidationProperties
            {
                Duration,
                Media,
                Method,
                Topic,
                Content,
                Target
            }
        }
        public partial class SaveProcess
        {
            /// <summary>
            /// Sends one booking mail for the newly booked rooms of the current training, with
            /// PUBLISH calendar content attached as an alternate view. All room names go into a
            /// single comma-separated string, and the recipient carries only the user's language.
            /// </summary>
            private static void SendMailRoomBookings(List<Guid> newRooms) 
            {
                try
                {
                    string mailKey = "Training.BookedRooms";

                    string RoomBookedString = "";

                    foreach (Guid newRoomId in newRooms)
                    {
                        DataRow roomBooked = BOTrainingLocations.GetTrainingLocationRoom(newRoomId);
                        // Rooms whose row has an empty id are left out of the list. The separator
                        // is only added once a name already exists, so skipped rooms leave no
                        // stray commas.
                        if (!string.IsNullOrEmpty(roomBooked["id"].ToString()))
                        {
                            if (RoomBookedString.Length > 0)
                            {
                                RoomBookedString += ", ";
                            }
                            // Shows the title meant for learners when it has a value and falls
                            // back to the internal title otherwise. The location name below is
                            // chosen the same way.
                            RoomBookedString += roomBooked.IsNull("titleForLearners") || String.IsNullOrEmpty(roomBooked["titleForLearners"].ToString()) ? roomBooked["title"].ToString() : roomBooked["titleForLearners"].ToString();
                        }
                    }
                    // Reading TrainingLocationID.Value throws when the training has no location.
                    // The catch block then logs the error and no mail is sent.
                    DataRow trainingLocation = BOTrainingLocations.GetTrainingLocation(_currentTraining.TrainingLocationID.Value);

                    TrainingActionContextData trainingActionData = new TrainingActionContextData();
                    trainingActionData.Title = String.IsNullOrEmpty(_currentTraining.TitleForLearners) ? _currentTraining.Title : _currentTraining.TitleForLearners;
                    trainingActionData.StartDate = _currentTraining.StartDate;
                    trainingActionData.EndDate = _currentTraining.EndDate;
                    trainingActionData.BufferBefore = _currentTraining.BufferBefore;
                    trainingActionData.BufferAfter = _currentTraining.BufferAfter;
                    trainingActionData.Location = String.IsNullOrEmpty(trainingLocation["titleForLearners"].ToString()) ? trainingLocation["title"].ToString() : trainingLocation["titleForLearners"].ToString();
                    trainingActionData.ExternalLink = _currentTraining.ExternalLink;
                    trainingActionData.ExternalLinkLabel = _currentTraining.ExternalLinkLabel;
                    trainingActionData.IsWaitingListAutomaticallyAdvanced = _currentTraining.IsWaitingListAutomaticallyAdvanced;

                    
                    // Parking details for the hotels and for the training location are only
                    // included in the booking mail. The cancellation mail passes empty strings in
                    // their place.
                    string HotelLocations = BOTrainingAction.GetHotelParkingLocations(_currentTraining.Id, _user.Mandator, _currentTraining.Hotels);
                    string TrainingLocations = BOTrainingAction.GetTrainingParkingLocations(CommonHelper.GetGuid(trainingLocation["parkingAddress_id"]));

                    TrainingBookingContext trainingBookingContext =
                        new TrainingBookingContext(trainingActionData,
                            RoomBookedString, HotelLocations, TrainingLocations,
                            _currentTraining.TrainingLocationID.Value, _user.Mandator.Id, _user.UserId, "", "", null, _currentTraining.Id, _currentTraining.OrganizerId);

                    MessagePlaceholderCombiner<ITrainingBookingContext> messagePlaceholderCombiner =
                        new MessagePlaceholderCombiner<ITrainingBookingContext>(trainingBookingContext, new TrainingBookingMailFactory(), new ActionExecutingUser());

                    string alternativeTextContentType = null;
                    string alternativeTextContent = null;
                    // Builds the calendar attachment with the PUBLISH method for the training
                    // location. Its MIME type and body become the mail's alternate view.
                    ICSNotification altViewMIMEContents = BOTrainingLocations.CreateICSNotificationStrings(_user, Method.PUBLISH, _currentTraining.TrainingLocationID.Value, trainingBookingContext);
                    alternativeTextContentType = altViewMIMEContents.AlternateViewMIME;
                    alternativeTextContent = altViewMIMEContents.AlternateViewContents;

                    CoordinatedMailSender appointmentConfirmationMail =
                        new CoordinatedMailSender(mailKey, trainingBookingContext, messagePlaceholderCombiner);

                    // The recipient carries only the user's language, which sets the language the
                    // mail is sent in. The actual addresses come from the mail key and the context
                    // inside CoordinatedMailSender.
                    MailRecipient mailRecipient = new MailRecipient();
                    mailRecipient.LanguageId = _user.LanguageId;
                    appointmentConfirmationMail.SendEmail(mailRecipient, alternativeTextContentType: alternativeTextContentType, alternateTextContent: alternativeTextContent);
                }
                catch (Exception ex)
                {
                    // Every failure, including a missing location or an unset thread-static field,
                    // is logged here and never reaches the caller, so a failed mail does not
                    // interrupt the save.
                    log.Error(ex);
                }
            }

            /// <summary>
            /// The cancellation version of SendMailRoomBookings. It takes the location as a
            /// parameter instead of reading it from the training, and it attaches CANCEL calendar
            /// content.
            /// </summary>
            private static void SendMailRoomsCanceled(List<Guid> canceledRooms, Guid? location_id)
            {
                try
                {
                    string mailKey = "Training.CanceledRooms";

                    string RoomCanceledString = string.Empty;
 
                    // Unlike the booking mail, rooms are not filtered by id here, so every
                    // canceled id adds a name. A separator goes before each name except the first.
                    foreach (Guid canceledRoomId in canceledRooms)
                    {
                        if (RoomCanceledString.Length > 0)
                        {
                            RoomCanceledString += ", ";
                        }
                        DataRow roomCanceled = BOTrainingLocations.GetTrainingLocationRoom(canceledRoomId);
                        RoomCanceledString += roomCanceled.IsNull("titleForLearners") || String.IsNullOrEmpty(roomCanceled["titleForLearners"].ToString()) ? roomCanceled["title"].ToString() : roomCanceled["titleForLearners"].ToString();
                    }
                    // A null location_id throws here, and the catch block only logs it, so no
                    // cancellation mail goes out.
                    DataRow trainingLocation = BOTrainingLocations.GetTrainingLocation(location_id.Value);

                    TrainingActionContextData trainingActionData = new TrainingActionContextData();
                    trainingActionData.Title = String.IsNullOrEmpty(_currentTraining.TitleForLearners) ? _currentTraining.Title : _currentTraining.TitleForLearners;
                    trainingActionData.StartDate = _currentTraining.StartDate;
                    trainingActionData.EndDate = _currentTraining.EndDate;
                    trainingActionData.BufferBefore = _currentTraining.BufferBefore;
                    trainingActionData.BufferAfter = _currentTraining.BufferAfter;
                    trainingActionData.Location = String.IsNullOrEmpty(trainingLocation["titleForLearners"].ToString()) ? trainingLocation["title"].ToString() : trainingLocation["titleForLearners"].ToString();
                    trainingActionData.ExternalLink = _currentTraining.ExternalLink;
                    trainingActionData.ExternalLinkLabel = _currentTraining.ExternalLinkLabel;
                    trainingActionData.IsWaitingListAutomaticallyAdvanced = _currentTraining.IsWaitingListAutomaticallyAdvanced;


                    // Hotel and training parking details are passed as empty strings, since a
                    // cancellation carries no directions.
                    TrainingBookingContext trainingBookingContext =
                        new TrainingBookingContext(trainingActionData,
                            RoomCanceledString, string.Empty, string.Empty,
                            location_id.Value, _user.Mandator.Id, _user.UserId, "", "", null, _currentTraining.Id, _currentTraining.OrganizerId);

                    MessagePlaceholderCombiner<ITrainingBookingContext> messagePlaceholderCombiner =
                        new MessagePlaceholderCombiner<ITrainingBookingContext>(trainingBookingContext, new TrainingBookingMailFactory(), new ActionExecutingUser());

                    string alternativeTextContentType = null;
                    string alternativeTextContent = null;
                    // The CANCEL method makes the calendar attachment withdraw the appointment
                    // instead of publishing it.
                    ICSNotification altViewMIMEContents = BOTrainingLocations.CreateICSNotificationStrings(_user, Method.CANCEL, location_id.Value, trainingBookingContext);
                    alternativeTextContentType = altViewMIMEContents.AlternateViewMIME;
                    alternativeTextContent = altViewMIMEContents.AlternateViewContents;

                    CoordinatedMailSender appointmentConfirmationMail =
                        new CoordinatedMailSender(mailKey, trainingBookingContext, messagePlaceholderCombiner);

                    MailRecipient mailRecipient = new MailRecipient();
                    mailRecipient.LanguageId = _user.LanguageId;
                    appointmentConfirmationMail.SendEmail(mailRecipient, alternativeTextContentType: alternativeTextContentType, alternateTextContent: alternativeTextContent);
                }
                catch (Exception ex)
                {
                    // As in the booking mail, errors are logged and swallowed here.
                    log.Error(ex);
                }
            }

            /// <summary>
            /// Both mail methods read the training and user from these thread-static fields, so they
            /// must be set on the same thread before either method is called.
            /// </summary>
            [ThreadStatic]
            private static TrainingEventModel _currentTraining;
            /// <summary>
            /// Each thread sees its own copy, which stays null on any thread that never set it. A
            /// null value makes both mail methods throw inside their try blocks, so the error is
            /// logged and nothing is sent.
            /// </summary>
            [ThreadStatic]
            private static AppUser _user;
        }
    }
}
