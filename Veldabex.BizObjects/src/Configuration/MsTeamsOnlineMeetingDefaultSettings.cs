/*
 * Gives default options for new Teams online meetings through CommonHelper. Each method reads its
 * key on every call and passes a hard-coded default, so nothing is cached.
 */
using Microsoft.Graph;
using System;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    public class MsTeamsOnlineMeetingDefaultSettings : ConfigurationReader
    {
        public MsTeamsOnlineMeetingDefaultSettings(Func<string, string> settingReader) : base(settingReader)
        {

        }
        /// <summary>
        /// Attendees may turn on their camera unless configured otherwise, and the same holds for
        /// the microphone below.
        /// </summary>
        public bool AllowAttendeeToEnableCamera()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.AllowAttendeeToEnableCamera"), true);
        }
        public bool AllowAttendeeToEnableMic()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.AllowAttendeeToEnableMic"), true);
        }
        public MeetingChatMode AllowMeetingChat()
        {
            // Parsed into the Graph MeetingChatMode enum, with Limited as the default.
            return CommonHelper.ParseEnum(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.AllowMeetingChat"), MeetingChatMode.Limited, true);
        }
        public bool AllowTeamworkReactions()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.AllowTeamworkReactions"), true);
        }
        public bool IsEntryExitAnnounced()
        {
            // Entry and exit announcements default to off, and so does automatic recording below.
            return CommonHelper.GetBool(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.IsEntryExitAnnounced"), false);
        }
        public LobbyBypassScope LobbyBypassScope()
        {
            // The method has the same name as the Graph enum, so the default is written fully
            // qualified to name the enum rather than this method.
            return CommonHelper.ParseEnum(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.LobbyBypassScope"), Microsoft.Graph.LobbyBypassScope.Invited, true);
        }
        public bool RecordAutomatically()
        {
            return CommonHelper.GetBool(_settingReader("AdminTool.MSTeams.OnlineMeetingsDefaults.RecordAutomatically"), false);
        }
    }
}
