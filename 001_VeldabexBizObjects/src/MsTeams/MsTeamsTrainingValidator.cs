using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph;
using Veldabex.BizObjects.Configuration;
using Veldabex.Core;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// Adds users to or removes them from the online meeting of a training (by its join link) and
    /// turns the service's faults into failed results. The value maps each user with a meeting
    /// identity to that identity; updatedAttendees holds the meeting's attendees afterwards.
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
            updatedAttendees = new List<MeetingParticipantInfo>();
            try
            {
                Dictionary<int, MeetingParticipantInfo> participants = OnlineMeetingAttendee.GetUserParticipants(userIds);
                Result<List<MeetingParticipantInfo>> result = Task.Run(async () => await OnlineMeetingManager.ChangeMeetingParticipants(settings, joinWebUrl, participants.Values, add)).Result;
                if (result.Failure)
                {
                    return Result.Fail<Dictionary<int, MeetingParticipantInfo>>(result.Error);
                }
                updatedAttendees = result.Value;
                return Result.Ok(participants);
            }
            catch (Exception e)
            {
                log.Error($"Failed to {(add ? "add" : "remove")} attendees of the meeting '{joinWebUrl}'", e);
                return Result.Fail<Dictionary<int, MeetingParticipantInfo>>(MsTeamsChatValidator.ErrorText(e));
            }
        }
    }
}
