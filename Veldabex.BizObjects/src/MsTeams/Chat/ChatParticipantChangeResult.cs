using System.Collections.Generic;
using Microsoft.Graph;

namespace Veldabex.BizObjects.MsTeams.Chat
{
    /// <summary>
    /// What a change of a chat's members did: the members removed and added, and the members the
    /// chat has afterwards.
    /// </summary>
    public class ChatParticipantChangeResult
    {
        public List<AadUserConversationMember> AddedParticipants { get; } = new List<AadUserConversationMember>();
        public List<AadUserConversationMember> RemovedParticipants { get; } = new List<AadUserConversationMember>();
        public List<AadUserConversationMember> CurrentParticipants { get; } = new List<AadUserConversationMember>();
    }
}
