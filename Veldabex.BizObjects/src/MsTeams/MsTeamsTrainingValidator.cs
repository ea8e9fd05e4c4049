/*
 * Both public methods call one shared routine with a flag that says add or remove. The routine
 * resolves the user ids to meeting participants from the database, then has the online meeting
 * manager change the meeting found by its join URL. The async change runs on a pool thread and is
 * waited on, so callers stay synchronous.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graph;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// Adds users to, or removes them from, the online meeting of a training before their booking
    /// changes. The value of a successful result holds the participant each user was resolved to;
    /// <c>updatedAttendees</c> the meeting's attendees afterwards.
    /// </summary>
    public class MsTeamsTrainingValidator
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MsTeamsTrainingValidator));

        public Result<Dictionary<int, MeetingParticipantInfo>> TryAddingAttendees(MSTeamsSettings settings, string joinWebUrl, IEnumerable<int> userIds, out List<MeetingParticipantInfo> updatedAttendees)
        {
            return TryChangingAttendees(settings, joinWebUrl, userIds, true, out updatedAttendees);
        }

        public Result<Dictionary<int, MeetingParticipantInfo>> TryRemovingAttendees(MSTeamsSettings settings, string joinWebUrl, IEnumerable<int> userIds, out List<MeetingParticipantInfo> updatedAttendees)
        {
            return TryChangingAttendees(settings, joinWebUrl, userIds, false, out updatedAttendees);
        }

        private static Result<Dictionary<int, MeetingParticipantInfo>> TryChangingAttendees(MSTeamsSettings settings, string joinWebUrl, IEnumerable<int> userIds, bool add, out List<MeetingParticipantInfo> updatedAttendees)
        {
            // Assigned first, so the out value is an empty list on the failure and exception paths
            // as well.
            updatedAttendees = new List<MeetingParticipantInfo>();
            try
            {
                // Users with neither e-mail nor Azure AD id are left out, and duplicate ids
                // collapse into one entry, so the dictionary can have fewer entries than the ids
                // passed.
                var participants = OnlineMeetingAttendee.GetUserParticipants(userIds);
                // Waiting on Result wraps any exception in an AggregateException, which the catch
                // below unwraps.
                var result = Task.Run(async () => await OnlineMeetingManager.ChangeMeetingParticipants(settings, joinWebUrl, participants.Values, add)).Result;
                if (result.Failure)
                {
                    return Result.Fail<Dictionary<int, MeetingParticipantInfo>>(result.Error);
                }
                // The meeting's attendees are handed back only when the change succeeded.
                updatedAttendees = result.Value;
                // The value is the participants resolved by user id, not the manager's attendee
                // list.
                return Result.Ok(participants);
            }
            catch (Exception e)
            {
                log.Error($"Failed to {(add ? "add" : "remove")} attendees of the online meeting '{joinWebUrl}'", e);
                // Taking the inner exception reports the real error rather than the
                // AggregateException's general message.
                return Result.Fail<Dictionary<int, MeetingParticipantInfo>>((e.InnerException ?? e).Message);
            }
        }
    }
}
