/*
 * Manages Microsoft Teams online meetings for training events through Microsoft Graph, acting on
 * behalf of one technical user whose id comes from MSTeamsSettings. A meeting is identified by its
 * join URL. GetMeetingForJoinWebUrl filters the technical user's meetings by that URL, and this
 * lookup comes before every update, participant change, deletion and attendance-report read.
 * Meeting bodies are built from a training event plus attendees loaded from the database, and then
 * configured options from the settings are applied. After a meeting is created or updated through
 * the Graph SDK, its attendee list is written again by a hand-built PATCH in
 * UpdateMeetingAttendees. Every Graph-facing method obtains its client through GetAppClient. Apart
 * from the static logger and header, the class holds no shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using log4net;
using Microsoft.Graph;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool;
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Task = System.Threading.Tasks.Task;

namespace Veldabex.BizObjects.MsTeams;

public class OnlineMeetingManager
{
    private static readonly ILog Log = LogManager.GetLogger(typeof(OnlineMeetingManager));
    /// <summary>
    /// Sent only on the join-URL lookup, so that meetings read back from Graph carry enum members
    /// that Graph would otherwise replace with its unknown-future placeholder value.
    /// </summary>
    private static readonly HeaderOption HeaderIncludeUnknownEnumMembers = new("Prefer", "include-unknown-enum-members");
    
    
    /// <summary>
    /// Creates the meeting in the technical user's calendar and returns its join URL. Callers keep
    /// that URL, and the other methods here accept it back (for UpdateOnlineMeeting, as the event's
    /// ExternalLink) to find the meeting again.
    /// </summary>
    public static async Task<string> CreateOnlineMeeting(MSTeamsSettings settings, TrainingEventModel trainingEvent)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        if (trainingEvent == null)
        {
            throw new ArgumentNullException(nameof(trainingEvent));
        }

        GraphServiceClient appClient = GetAppClient(settings);

        if (appClient is null)
        {
            throw new NullReferenceException("Graph has not been initialized for app-only auth");
        }

        try
        {
            
            var onlineMeeting = CreateMeetingFromTrainingEvent(trainingEvent, settings.OnlineMeetingDefaults, includeAttendees: true);

            // The organizer is the same technical user under whose OnlineMeetings collection the
            // meeting is posted.
            onlineMeeting.Participants.Organizer = new MeetingParticipantInfo
            {
                Identity = new IdentitySet
                {
                    User = new Identity
                    {
                        Id = settings.TechnicalUserId()
                    }
                }
            };

            var meetings = appClient.Users[settings.TechnicalUserId()].OnlineMeetings;

            OnlineMeeting addedMeeting = await meetings.Request()
                .AddAsync(onlineMeeting);

            // The attendees are written a second time through UpdateMeetingAttendees, addressed by
            // the URL of the meeting just created. If that write fails, the exception propagates
            // and no join URL is returned, even though the meeting from AddAsync still exists.
            var addedMeetingRequest = meetings[addedMeeting.Id].Request();
            await UpdateMeetingAttendees(appClient, addedMeetingRequest.RequestUrl, onlineMeeting.Participants.Attendees);
            return addedMeeting.JoinWebUrl;
        }
        catch (Exception e)
        {
            Log.Error($"Failed to create online meeting", e);
            throw;
        }
    }

    
    /// <summary>
    /// Finds the meeting by the event's ExternalLink and rebuilds the desired state from the event.
    /// It sends an update only when OnlineMeetingComparer.MeetingUpdateComparer reports a
    /// difference. A meeting that cannot be found gives a failed Result rather than an exception,
    /// because the lookup turns its errors into failures.
    /// </summary>
    public static async Task<Result> UpdateOnlineMeeting(MSTeamsSettings settings, TrainingEventModel trainingEvent)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        if (trainingEvent == null)
        {
            throw new ArgumentNullException(nameof(trainingEvent));
        }

        if (string.IsNullOrEmpty(trainingEvent.ExternalLink))
        {
            throw new ArgumentOutOfRangeException(nameof(trainingEvent), "Null or empty ExternalLink in the training event model.");
        }

        GraphServiceClient appClient = GetAppClient(settings);

        if (appClient is null)
        {
            throw new NullReferenceException("Graph has not been initialized for app-only auth");
        }
        
        
        // These stay null until the lookup and rebuild succeed. The catch block relies on that to
        // tell whether the update itself may already have been applied.
        OnlineMeeting existingMeeting = null;
        OnlineMeeting newMeeting = null;
        try
        {
            var joinWebUrl = trainingEvent.ExternalLink;
            var findMeetingResult = await GetMeetingForJoinWebUrl(settings, joinWebUrl);
            if (!findMeetingResult.Success)
            {
                return Result.Fail($"Failed to find meeting to update with link {joinWebUrl}");
            }
            
            existingMeeting = findMeetingResult.Value;
            newMeeting = CreateMeetingFromTrainingEvent(trainingEvent, settings.OnlineMeetingDefaults, includeAttendees: true);
            var meetingsAreEqual = OnlineMeetingComparer.MeetingUpdateComparer.Equals(existingMeeting, newMeeting);
            if (meetingsAreEqual)
            {
                return Result.Ok("Update for online meeting skipped as no change was detected.");
            }

            var updateRequest = appClient.Users[settings.TechnicalUserId()].OnlineMeetings[existingMeeting.Id].Request();
            
            // The update body carries only subject, start, end, attendees and the configured
            // defaults.
            OnlineMeeting updateSafeMeeting = CreateMeetingSafeForUpdate(newMeeting, settings.OnlineMeetingDefaults);
            var updatedMeeting = await updateRequest.UpdateAsync(updateSafeMeeting);

            // As in CreateOnlineMeeting, the attendees are also sent through the raw PATCH, using
            // the same list as the SDK update.
            await UpdateMeetingAttendees(appClient, updateRequest.RequestUrl, updateSafeMeeting.Participants.Attendees);
            return Result.Ok();
        }
        catch (Exception e)
        {
            Log.Error("Exception thrown during update of online meeting", e);
            // Recovery runs only when the exception came after the lookup and rebuild. The meeting
            // is read again, and if it now equals the desired state, the change reached Graph
            // despite the exception. If the lookup fails or the meeting still differs, control
            // falls through and the original exception is rethrown.
            if (existingMeeting is not null && newMeeting is not null)
            {
                try
                {
                    var joinWebUrl = trainingEvent.ExternalLink;
                    var findMeetingResult = await GetMeetingForJoinWebUrl(settings, joinWebUrl);
                    if (findMeetingResult.Success
                        && OnlineMeetingComparer.MeetingUpdateComparer.Equals(findMeetingResult.Value, newMeeting))
                    {
                        // Rollback happens when any presenter's user identity carries an
                        // identityProvider entry other than "AAD". For example, a trainer whose
                        // entry reads anything else causes the earlier meeting state to be written
                        // back.
                        var rollback = findMeetingResult.Value.Participants.Attendees.Any(p =>
                            p.Role is OnlineMeetingRole.Presenter
                            && p.Identity.User.AdditionalData.ContainsKey("identityProvider")
                            && p.Identity.User.AdditionalData["identityProvider"].ToString() != "AAD"
                        );
                        if (rollback)
                        {
                            // The earlier state is the meeting as first looked up, reduced to the
                            // same update-safe fields and defaults.
                            var rollbackOnlineMeeting = CreateMeetingSafeForUpdate(existingMeeting, settings.OnlineMeetingDefaults);
                            await appClient.Users[settings.TechnicalUserId()].OnlineMeetings[existingMeeting.Id].Request().UpdateAsync(rollbackOnlineMeeting);
                            return Result.Fail($"Rolled back due to non AAD trainers");
                        }

                        return Result.Ok("Exception was thrown on update call, but relevant meeting properties were updated.");
                    }
                }
                catch (Exception e2)
                {
                    // Here the exception from the recovery attempt is rethrown, not the one from
                    // the original update.
                    Log.Error("Failed to update online meeting on retry", e2);
                    throw;
                }
            }
            throw;
        }
    }

    
    /// <summary>
    /// Adds meeting participants to existing online meeting with the given joinWebUrl.
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="joinWebUrl"></param>
    /// <param name="newParticipants"></param>
    /// <returns>All meeting participants if successful, a failed result otherwise.</returns>
    public static async Task<Result<List<MeetingParticipantInfo>>> AddMeetingParticipants(MSTeamsSettings settings, string joinWebUrl,
                                                                                          IEnumerable<MeetingParticipantInfo> newParticipants)
    {
        // Union under ParticipantUpnAzureIdComparer leaves out any new participant that compares
        // equal to one already in the meeting.
        var result = await ChangeMeetingParticipants(settings, joinWebUrl, newParticipants, doAddRecipients: true);
        return result;
    }

    
    /// <summary>
    /// Removes meeting participants from existing online meeting with the given joinWebUrl.
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="joinWebUrl"></param>
    /// <param name="participantsToRemove"></param>
    /// <returns>All meeting participants if successful, a failed result otherwise.</returns>
    public static async Task<Result<List<MeetingParticipantInfo>>> RemoveMeetingParticipants(MSTeamsSettings settings, string joinWebUrl,
                                                                                             IEnumerable<MeetingParticipantInfo> participantsToRemove)
    {
        // A participant is removed when it compares equal under ParticipantUpnAzureIdComparer to
        // an entry in participantsToRemove.
        var result = await ChangeMeetingParticipants(settings, joinWebUrl, participantsToRemove, doAddRecipients: false);
        return result;
    }

    /// <summary>
    /// Either Removes or Adds meeting participants to existing online meeting with joinWebUrl.
    /// </summary>
    /// <param name="settings"></param>
    /// <param name="joinWebUrl"></param>
    /// <param name="participants"></param>
    /// <param name="doAddRecipients">true if the participants are to be added, false if they are to be removed.</param>
    /// <returns>All meeting participants if successful, a failed result otherwise.</returns>
    public static async Task<Result<List<MeetingParticipantInfo>>> ChangeMeetingParticipants(MSTeamsSettings settings, string joinWebUrl,
                                                                                             IEnumerable<MeetingParticipantInfo> participants,
                                                                                             bool doAddRecipients)
    {
        if (settings == null)
        {
            throw new ArgumentNullException(nameof(settings));
        }

        if (string.IsNullOrEmpty(joinWebUrl))
        {
            throw new ArgumentNullException(nameof(joinWebUrl));
        }

        if (participants is null)
        {
            throw new ArgumentNullException(nameof(participants));
        }

        GraphServiceClient appClient = GetAppClient(settings);

        if (appClient is null)
        {
            throw new NullReferenceException("Graph has not been initialized for app-only auth");
        }

        try
        {
            var findMeetingResult = await GetMeetingForJoinWebUrl(settings, joinWebUrl);
            if (!findMeetingResult.Success)
            {
                return Result.Fail<List<MeetingParticipantInfo>>($"Failed to find meeting for JoinWebUrl '{joinWebUrl}'");
            }

            var existingMeeting = findMeetingResult.Value;
            var existingAttendees = existingMeeting.Participants.Attendees.ToList();
            List<MeetingParticipantInfo> expectedAttendees;
            if (doAddRecipients)
            {
                // Union and Except have set semantics. Duplicates that compare equal inside the
                // existing list are collapsed too, not only those shared with the new
                // participants.
                expectedAttendees = existingAttendees.Union(participants, OnlineMeetingComparer.ParticipantUpnAzureIdComparer).ToList();
            }
            else
            {
                expectedAttendees = existingAttendees.Except(participants, OnlineMeetingComparer.ParticipantUpnAzureIdComparer).ToList();
            }

            // Only the counts are compared. For example, three attendees plus two who are already
            // present still gives three, so the existing list is returned without any Graph call.
            if (expectedAttendees.Count == existingAttendees.Count)
            {
                return Result.Ok(existingAttendees);
            }

            // The body sets only the attendees, so the PATCH leaves every other meeting property
            // as it is.
            var updateMeeting = new OnlineMeeting
            {
                Participants = new MeetingParticipants
                {
                    Attendees = expectedAttendees
                }
            };

            var updateRequest = appClient.Users[settings.TechnicalUserId()].OnlineMeetings[existingMeeting.Id].Request();
            var updatedMeeting = await updateRequest.UpdateAsync(updateMeeting);
            var updatedAttendees = updatedMeeting.Participants.Attendees.ToList();
            // A count mismatch after the SDK update is only logged; processing continues with the
            // raw PATCH.
            if (updatedAttendees.Count != expectedAttendees.Count)
            {
                Log.Warn($"Update call for attendees was successful, but updated meeting ${existingMeeting.JoinWebUrl} has ${updatedAttendees.Count} attendees when ${expectedAttendees.Count} were expected.");
            }

            // The attendee list returned by the raw PATCH, not the one from the SDK update,
            // becomes the method's result.
            var finalMeetingAttendees = await UpdateMeetingAttendees(appClient, updateRequest.RequestUrl, updateMeeting.Participants.Attendees);

            if (finalMeetingAttendees.Count() != expectedAttendees.Count)
            {
                Log.Warn($"Update call for attendees was successful, but updated meeting ${existingMeeting.JoinWebUrl} has ${finalMeetingAttendees.Count} attendees when ${expectedAttendees.Count} were expected.");
            }

            return Result.Ok(finalMeetingAttendees);
        }
        catch (Exception e)
        {
            Log.Error($"Failed to change meeting participants", e);
            throw;
        }
    }

    /// <summary>
    /// Serializes each attendee through MeetingParticipantJson into an OnlineMeetingJson body, and
    /// PATCHes it to requestUrl with System.Text.Json instead of the SDK serializer. On success, it
    /// returns the attendees that Graph echoes back. On a non-success status, it logs the full
    /// response body but throws with only the status code.
    /// </summary>
    private static async Task<List<MeetingParticipantInfo>> UpdateMeetingAttendees(GraphServiceClient appClient, string requestUrl, IEnumerable<MeetingParticipantInfo> attendees)
    {
        MeetingParticipantsJson meetingParticipantsJson = new MeetingParticipantsJson();

        foreach (MeetingParticipantInfo participant in attendees)
        {
            meetingParticipantsJson.Attendees.Add(new MeetingParticipantJson(participant));
        }

        OnlineMeetingJson updateMeeting = new OnlineMeetingJson
        {
            Participants = meetingParticipantsJson
        };

        var body = JsonSerializer.Serialize(updateMeeting);

        using var httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), requestUrl)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        // A hand-built HttpRequestMessage gets its token from the client's authentication provider
        // before it goes through the client's HttpProvider.
        await appClient.AuthenticationProvider.AuthenticateRequestAsync(httpRequestMessage);
        HttpResponseMessage result = await appClient.HttpProvider.SendAsync(httpRequestMessage);
        string content = await result.Content.ReadAsStringAsync();
        if (result.IsSuccessStatusCode)
        {
            // The response is read into the SDK's OnlineMeeting type with System.Text.Json, so
            // only properties that this deserializer can map are filled.
            var updatedMeeting = JsonSerializer.Deserialize<OnlineMeeting>(content);
            return updatedMeeting.Participants.Attendees.ToList();
        }

        var errMessage = $"Failed to update meeting attendees, status code: {result.StatusCode}. Response: \r\n{content}";
        Log.Error(errMessage);
        throw new Exception($"Failed to update meeting attendees, status code: {result.StatusCode}");
    }

    
    /// <summary>
    /// Returns false when the lookup fails, which includes Graph errors during the lookup. Returns
    /// true once DeleteAsync completes. Errors from the delete call itself propagate.
    /// </summary>
    public static async Task<bool> DeleteOnlineMeeting(MSTeamsSettings settings, string joinWebUrl)
    {
        if (string.IsNullOrEmpty(joinWebUrl))
        {
            throw new ArgumentException($"'{nameof(joinWebUrl)}' cannot be null or empty.", nameof(joinWebUrl));
        }
        
        GraphServiceClient appClient = GetAppClient(settings);

        if (appClient is null)
        {
            throw new NullReferenceException("Graph has not been initialized for app-only auth");
        }

        var findMeetingResult = await GetMeetingForJoinWebUrl(settings,  joinWebUrl);
        if (!findMeetingResult.Success)
        {
            return false;
        }

        await appClient.Users[settings.TechnicalUserId()].OnlineMeetings[findMeetingResult.Value.Id].Request().DeleteAsync();
        return true;
    }

    /// <summary>
    /// Blocking wrapper around the lookup. Task.Run moves the await off the caller's
    /// synchronization context before blocking on Result. Exceptions from the lookup, such as the
    /// one for an empty URL, arrive wrapped in an AggregateException.
    /// </summary>
    public static Result<OnlineMeeting> GetMeetingForJoinWebUrlSync(MSTeamsSettings settings, string joinWebUrl)
    {
        return Task.Run(async () =>
        {
            return await GetMeetingForJoinWebUrl(settings,  joinWebUrl);
        }).Result;
    }
    
    /// <summary>
    /// Only an empty URL or a missing client throws. Zero or several matches, and any Graph error,
    /// are logged and returned as a failed Result with a null message.
    /// </summary>
    private static async Task<Result<OnlineMeeting>> GetMeetingForJoinWebUrl(MSTeamsSettings settings, string joinWebUrl)
    {
        if (string.IsNullOrEmpty(joinWebUrl))
        {
            throw new ArgumentException($"'{nameof(joinWebUrl)}' cannot be null or empty.", nameof(joinWebUrl));
        }

        GraphServiceClient appClient = GetAppClient(settings);

        if (appClient is null)
        {
            throw new NullReferenceException("Graph has not been initialized for app-only auth");
        }

        try
        {            
            IUserOnlineMeetingsCollectionPage existingMeetings = await appClient.Users[settings.TechnicalUserId()].OnlineMeetings.Request(HeaderIncludeUnknownEnumMembers)
                .Filter($"JoinWebURL eq '{joinWebUrl.Replace("'", "''")}'")
                .GetAsync();

            // The count and the match are both taken from the first page that GetAsync returns.
            if (existingMeetings.Count != 1)
            {
                throw new Exception($"Found {existingMeetings.Count} meetings and expected exactly 1 when searching with JoinWebURL '{joinWebUrl}'");
            }
            
            return Result.Ok(existingMeetings.CurrentPage[0]);
        }
        catch (Exception e2)
        {
            Log.Error($"Failed to find online meeting for joinWebURL '{joinWebUrl}'", e2);
            return Result.Fail<OnlineMeeting>(null);
        }
    }
    
    
    /// <summary>
    /// StartDate and EndDate must have values, because .Value throws otherwise. The dates are
    /// marked as local time, so the server's offset is attached. For example, 10:00 on a server at
    /// UTC+1 becomes 10:00+01:00.
    /// </summary>
    public static OnlineMeeting CreateMeetingFromTrainingEvent(TrainingEventModel trainingEvent, MsTeamsOnlineMeetingDefaultSettings defaults, bool includeAttendees = true)
    {
        OnlineMeeting result = new OnlineMeeting
        {
            Subject = trainingEvent.Title,
            StartDateTime = new DateTimeOffset(DateTime.SpecifyKind(trainingEvent.StartDate.Value, DateTimeKind.Local)),
            EndDateTime = new DateTimeOffset(DateTime.SpecifyKind(trainingEvent.EndDate.Value, DateTimeKind.Local)),
        };

        if (includeAttendees)
        {
            // Booked attendees are loaded only when the event has an Id. Without one, the
            // attendee list starts empty.
            result.Participants = new MeetingParticipants
            {
                Attendees = trainingEvent.Id.HasValue ? GetAttendees(trainingEvent.Id.Value) : new List<MeetingParticipantInfo>()
            };
            
            // Presenters from the database list are dropped, and the trainers on the event model
            // take their place. Union yields the first sequence first, so when a non-presenter
            // attendee compares equal to a trainer, the attendee's entry is kept and the trainer's
            // is dropped. The result is a lazy query that is evaluated each time it is enumerated.
            var trainers = OnlineMeetingAttendee.ConvertTrainersToParticipants(trainingEvent.Trainers).Values;
            result.Participants.Attendees = result.Participants.Attendees
                                                  .Where(a => a.Role != OnlineMeetingRole.Presenter)
                                                  .Union(trainers, OnlineMeetingComparer.ParticipantUpnAzureIdComparer);
        }

        // Defaults are applied after the participants because AllowedPresenters depends on whether
        // any attendee is a presenter.
        SetMeetingDefaults(result, defaults);
        
        return result;
    }

    /// <summary>
    /// Builds a fresh meeting that holds only subject, times and the attendee list, then reapplies
    /// the defaults. When the source has no Participants, Attendees stays null and
    /// AllowedPresenters falls back to Organizer.
    /// </summary>
    private static OnlineMeeting CreateMeetingSafeForUpdate(OnlineMeeting meetingToCopy, MsTeamsOnlineMeetingDefaultSettings defaults)
    {
        OnlineMeeting result = new OnlineMeeting
        {
            StartDateTime = meetingToCopy.StartDateTime,
            EndDateTime = meetingToCopy.EndDateTime,
            Subject = meetingToCopy.Subject,

        };
        result.Participants = new MeetingParticipants
        {
            Attendees = meetingToCopy.Participants?.Attendees
        };

        SetMeetingDefaults(result, defaults);
        
        return result;
    }

    /// <summary>
    /// Overwrites any existing option values on the meeting. AllowedPresenters becomes
    /// RoleIsPresenter when at least one attendee has the Presenter role, for example a converted
    /// trainer, and Organizer otherwise. All other options come from the default settings.
    /// </summary>
    private static void SetMeetingDefaults(OnlineMeeting meeting, MsTeamsOnlineMeetingDefaultSettings defaults)
    {
        meeting.AllowedPresenters = meeting?.Participants?.Attendees is not null && meeting.Participants.Attendees.Any(a => a.Role == OnlineMeetingRole.Presenter)
            ? OnlineMeetingPresenters.RoleIsPresenter
            : OnlineMeetingPresenters.Organizer;
        
        meeting.AllowAttendeeToEnableCamera = defaults.AllowAttendeeToEnableCamera();
        meeting.AllowAttendeeToEnableMic = defaults.AllowAttendeeToEnableMic();
        meeting.AllowMeetingChat = defaults.AllowMeetingChat();
        meeting.AllowTeamworkReactions = defaults.AllowTeamworkReactions();
        meeting.IsEntryExitAnnounced = defaults.IsEntryExitAnnounced();
        meeting.LobbyBypassSettings = new LobbyBypassSettings
        {
            Scope = defaults.LobbyBypassScope()
        };
        meeting.RecordAutomatically = defaults.RecordAutomatically();
    }

    /// <summary>
    /// Loads booked participants and trainers for one training, mapping each row into a meeting
    /// participant. UNION removes only rows that are identical in every column. A user who is both
    /// booked and a trainer therefore yields two rows, which differ in IsTrainer.
    /// </summary>
    public static List<MeetingParticipantInfo> GetAttendees(Guid trainingId)
    {
        const string sql =
        @"
SELECT
    u.intUserCn AS VeldabexId,
    uc.email AS UserPrincipalName,
    er.azureAD_id AS AzureAdId,
    CAST(0 AS BIT) AS IsTrainer
FROM
    v_Users u
    JOIN tblUserTrainingStatus uts
        ON  uts.user_id = u.intUserCn
    LEFT JOIN tblUsersContacts uc
        ON  uc.user_id = u.intUserCn
        AND uc.contactType_id = 1
    LEFT JOIN tblUserExternalReferences er
        ON  er.user_id = u.intUserCn
WHERE
    uts.training_id = @trainingId
    -- Booked, Invited, Invite Acknowledged
    AND uts.actionclass_id IN (20, 30, 60)
    -- only consider online participation for hybrid events
    AND (uts.hybridParticipation IS NULL OR uts.hybridParticipation = 2)

UNION

SELECT
    u.intUserCn AS VeldabexId,
    ISNULL(uc.email, t.email) AS UserPrincipalName,
    er.azureAD_id AS AzureAdId,
    CAST(1 AS bit) AS IsTrainer
FROM
    v_Users u
    JOIN tblTrainers t
        ON  t.user_id = u.intUserCn
    JOIN tblTrainingsTrainers tt
        ON  tt.trainer_id = t.id
    LEFT JOIN tblUsersContacts uc
        ON  uc.user_id = u.intUserCn
        AND uc.contactType_id = 1
    LEFT JOIN tblUserExternalReferences er
        ON  er.user_id = u.intUserCn
WHERE
    tt.training_id = @trainingId";
        
        // The connection is opened here and disposed at the end of the method through the using
        // declaration.
        using var connection = Database.CreateConnection();
        connection.Open();
        
        // Dapper maps the column aliases onto OnlineMeetingAttendee properties by name.
        return connection.Query<OnlineMeetingAttendee>(sql, new { trainingId }, commandTimeout: Database.CommandTimeout)
            .Select(a => a.GetMeetingParticipantInfo())
            .ToList();
    }


         
    /// <summary>
    /// Lookup failure gives a failed Result with a null message. When the meeting has no attendance
    /// reports, the result is Ok with a report whose fields are left unset.
    /// </summary>
    public static async Task<Result<VeldabexAttendanceReport>> GetVeldabexAttendanceReport(MSTeamsSettings settings, string joinWebUrl)
    {
        var findMeetingResult = await GetMeetingForJoinWebUrl(settings, joinWebUrl);
        var appClient = GetAppClient(settings);
        if (!findMeetingResult.Success)
        {
            return Result.Fail<VeldabexAttendanceReport>(null); 
        }
        
        var veldabexAttendanceReports = new VeldabexAttendanceReport();
        var existingMeeting = findMeetingResult.Value;
        try
        {
            IMeetingAttendanceReportsCollectionPage attendaceRecordResponse = await appClient.Users[settings.TechnicalUserId()].OnlineMeetings[existingMeeting.Id].AttendanceReports
                                                                                .Request()
                                                                                .GetAsync();
            if (attendaceRecordResponse.Count != 0)
            {
                // Uses the report with the highest TotalParticipantCount. OrderByDescending is
                // stable, so among equal counts the first one Graph returned wins.
                var attendanceReport = attendaceRecordResponse.OrderByDescending(ar => ar.TotalParticipantCount).FirstOrDefault();

                IMeetingAttendanceReportAttendanceRecordsCollectionPage attendanceReports = await appClient.Users[settings.TechnicalUserId()]
                    .OnlineMeetings[existingMeeting.Id]
                    .AttendanceReports[attendanceReport.Id]
                    .AttendanceRecords
                    .Request()
                    .GetAsync();
                veldabexAttendanceReports.meetingAttendanceReport = attendanceReport;
                // ToList copies the records from the page that GetAsync returned.
                veldabexAttendanceReports.attendanceRecords = attendanceReports.ToList();
            }
        }
        catch (Exception e2)
        {
            Log.Error($"Failed to find attendanceRecord for joinWebURL '{joinWebUrl}'", e2);
            return Result.Fail<VeldabexAttendanceReport>(null);
        }
        return Result.Ok(veldabexAttendanceReports);
    }
    
    /// <summary>
    /// Builds a new CachedGraphServiceClientFactory around a GraphServiceClientFactory for these
    /// settings on every call. Callers check the returned client for null.
    /// </summary>
    private static GraphServiceClient GetAppClient(MSTeamsSettings settings)
    {
        GraphServiceClient appClient;
        var graphClientProvider = new CachedGraphServiceClientFactory(new GraphServiceClientFactory(settings));
        appClient = graphClientProvider.GetGraphServiceClient();
        return appClient;
    }
}
