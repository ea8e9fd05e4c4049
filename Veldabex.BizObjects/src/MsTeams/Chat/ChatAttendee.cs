using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Graph;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.MsTeams.Chat
{
    /// <summary>
    /// A user as a Teams chat knows them: the contact e-mail as UPN and, where the user is linked to
    /// Azure AD, the Azure AD object id.
    /// </summary>
    public class ChatAttendee
    {
        public int? VeldabexId { get; set; }
        public string UserPrincipalName { get; set; }
        public Guid? AzureAdId { get; set; }
        public bool IsOwner { get; set; }

        /// <summary>
        /// The chat member to add: bound to the Azure AD user, or to the user with this UPN when the
        /// Azure AD id is not known.
        /// </summary>
        public AadUserConversationMember GetChatParticipantInfo()
        {
            return new AadUserConversationMember
            {
                UserId = AzureAdId?.ToString(),
                Email = UserPrincipalName,
                Roles = IsOwner ? new List<string> { "owner" } : new List<string>(),
                AdditionalData = new Dictionary<string, object>
                {
                    { "user@odata.bind", $"https://graph.microsoft.com/v1.0/users('{AzureAdId?.ToString() ?? UserPrincipalName}')" }
                }
            };
        }

        public static ChatAttendee FromChatMember(AadUserConversationMember member)
        {
            return new ChatAttendee
            {
                UserPrincipalName = member.Email,
                AzureAdId = member.UserId.GetGuidNullable(),
                IsOwner = member.Roles != null && member.Roles.Contains("owner")
            };
        }
    }
}
