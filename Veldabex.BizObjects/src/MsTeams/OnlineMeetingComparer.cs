/*
 * Provides two equality comparers. One matches participants by a lowercased key built from UPN and
 * Azure AD id. The other matches whole meetings on what an update sends, and it reuses the same
 * key for its attendee sets. Both count the same reference as equal and a null against a non-null
 * as unequal. Hash codes use only values that Equals also compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// Compares online meetings and their participants as an update sees them.
    /// </summary>
    public static class OnlineMeetingComparer
    {
        /// <summary>The same person: equal UPN and equal Azure AD id, both ignoring case.</summary>
        public static readonly IEqualityComparer<MeetingParticipantInfo> ParticipantUpnAzureIdComparer = new ParticipantComparer();

        /// <summary>
        /// Equal in everything an update sends: subject, start, end, the meeting options, and the
        /// attendees with whether each presents (any role but Attendee is sent as co-organizer).
        /// </summary>
        public static readonly IEqualityComparer<OnlineMeeting> MeetingUpdateComparer = new MeetingComparer();

        private static string Key(MeetingParticipantInfo p)
        {
            return ((p.Upn ?? string.Empty) + "|" + (p.Identity?.User?.Id ?? string.Empty)).ToLowerInvariant();
        }

        private sealed class ParticipantComparer : IEqualityComparer<MeetingParticipantInfo>
        {
            public bool Equals(MeetingParticipantInfo x, MeetingParticipantInfo y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                return Key(x) == Key(y);
            }

            public int GetHashCode(MeetingParticipantInfo obj)
            {
                // Hashes the same key that Equals compares, so equal participants always get equal
                // hash codes.
                return obj == null ? 0 : Key(obj).GetHashCode();
            }
        }

        private sealed class MeetingComparer : IEqualityComparer<OnlineMeeting>
        {
            public bool Equals(OnlineMeeting x, OnlineMeeting y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (x == null || y == null) return false;
                // The lobby scope is read null-conditionally, so two meetings without lobby
                // settings count as equal on it.
                return x.Subject == y.Subject
                    && x.StartDateTime == y.StartDateTime
                    && x.EndDateTime == y.EndDateTime
                    && x.AllowedPresenters == y.AllowedPresenters
                    && x.AllowAttendeeToEnableCamera == y.AllowAttendeeToEnableCamera
                    && x.AllowAttendeeToEnableMic == y.AllowAttendeeToEnableMic
                    && x.AllowMeetingChat == y.AllowMeetingChat
                    && x.AllowTeamworkReactions == y.AllowTeamworkReactions
                    && x.IsEntryExitAnnounced == y.IsEntryExitAnnounced
                    && x.LobbyBypassSettings?.Scope == y.LobbyBypassSettings?.Scope
                    && x.RecordAutomatically == y.RecordAutomatically
                    && Attendees(x).SetEquals(Attendees(y));
            }

            public int GetHashCode(OnlineMeeting obj)
            {
                // Uses only subject and start, both of which Equals compares, so equal meetings
                // hash alike. A null subject and an empty one hash the same, yet they are unequal.
                return obj == null ? 0 : (obj.Subject ?? string.Empty).GetHashCode() ^ obj.StartDateTime.GetHashCode();
            }

            private static HashSet<string> Attendees(OnlineMeeting meeting)
            {
                return new HashSet<string>((meeting.Participants?.Attendees ?? Enumerable.Empty<MeetingParticipantInfo>())
                    .Select(a => Key(a) + "|" + (a.Role.HasValue && a.Role != OnlineMeetingRole.Attendee)));
            }
        }
    }
}
