// Stand-in for the Microsoft Graph service and its 4.x client: the resources the callers read and send.
// JSON names are Graph's own, so the bodies of raw requests read as the service's do.
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    public class Entity
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("@odata.type")]
        public string ODataType { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class DirectoryObject : Entity
    {
    }

    /// <summary>
    /// User, Group, DirectoryRole, MeetingAttendanceReport, AttendanceRecord, Chat and the member
    /// classes carry no JsonPropertyName, so System.Text.Json writes and reads their PascalCase
    /// property names, unlike the 4.x client, whose properties all carry Graph's camelCase names.
    /// </summary>
    public class User : DirectoryObject
    {
        public User() { ODataType = "#microsoft.graph.user"; }

        /// <summary>
        /// Only the properties listed here exist; the 4.x User, like the other classes in this
        /// stub, has many more.
        /// </summary>
        public bool? AccountEnabled { get; set; }
        public List<string> BusinessPhones { get; set; }
        public string City { get; set; }
        public string CompanyName { get; set; }
        public string Country { get; set; }
        public string Department { get; set; }
        public string DisplayName { get; set; }
        public string EmployeeId { get; set; }
        public string GivenName { get; set; }
        public string JobTitle { get; set; }
        public string Mail { get; set; }
        public string MobilePhone { get; set; }
        public string OfficeLocation { get; set; }
        public string PostalCode { get; set; }
        public string PreferredLanguage { get; set; }
        public string State { get; set; }
        public string StreetAddress { get; set; }
        public string Surname { get; set; }
        public string UserPrincipalName { get; set; }
    }

    public class Group : DirectoryObject
    {
        public Group() { ODataType = "#microsoft.graph.group"; }

        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }
    }

    public class DirectoryRole : DirectoryObject
    {
        public DirectoryRole() { ODataType = "#microsoft.graph.directoryRole"; }

        public string DisplayName { get; set; }
    }

    public class Identity
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; } = new Dictionary<string, object>();
    }

    public class IdentitySet
    {
        [JsonPropertyName("application")]
        public Identity Application { get; set; }

        [JsonPropertyName("user")]
        public Identity User { get; set; }
    }

    public class MeetingParticipantInfo
    {
        [JsonPropertyName("identity")]
        public IdentitySet Identity { get; set; }

        [JsonPropertyName("role")]
        public OnlineMeetingRole? Role { get; set; }

        [JsonPropertyName("upn")]
        public string Upn { get; set; }
    }

    public class MeetingParticipants
    {
        [JsonPropertyName("attendees")]
        public IEnumerable<MeetingParticipantInfo> Attendees { get; set; }

        [JsonPropertyName("organizer")]
        public MeetingParticipantInfo Organizer { get; set; }
    }

    public class LobbyBypassSettings
    {
        [JsonPropertyName("scope")]
        public LobbyBypassScope? Scope { get; set; }

        [JsonPropertyName("isDialInBypassEnabled")]
        public bool? IsDialInBypassEnabled { get; set; }
    }

    public class OnlineMeeting : Entity
    {
        [JsonPropertyName("allowAttendeeToEnableCamera")]
        public bool? AllowAttendeeToEnableCamera { get; set; }

        [JsonPropertyName("allowAttendeeToEnableMic")]
        public bool? AllowAttendeeToEnableMic { get; set; }

        [JsonPropertyName("allowedPresenters")]
        public OnlineMeetingPresenters? AllowedPresenters { get; set; }

        [JsonPropertyName("allowMeetingChat")]
        public MeetingChatMode? AllowMeetingChat { get; set; }

        [JsonPropertyName("allowTeamworkReactions")]
        public bool? AllowTeamworkReactions { get; set; }

        [JsonPropertyName("creationDateTime")]
        public DateTimeOffset? CreationDateTime { get; set; }

        [JsonPropertyName("endDateTime")]
        public DateTimeOffset? EndDateTime { get; set; }

        [JsonPropertyName("isEntryExitAnnounced")]
        public bool? IsEntryExitAnnounced { get; set; }

        [JsonPropertyName("joinWebUrl")]
        public string JoinWebUrl { get; set; }

        [JsonPropertyName("lobbyBypassSettings")]
        public LobbyBypassSettings LobbyBypassSettings { get; set; }

        [JsonPropertyName("participants")]
        public MeetingParticipants Participants { get; set; }

        [JsonPropertyName("recordAutomatically")]
        public bool? RecordAutomatically { get; set; }

        [JsonPropertyName("startDateTime")]
        public DateTimeOffset? StartDateTime { get; set; }

        [JsonPropertyName("subject")]
        public string Subject { get; set; }
    }

    public class MeetingAttendanceReport : Entity
    {
        public DateTimeOffset? MeetingStartDateTime { get; set; }
        public DateTimeOffset? MeetingEndDateTime { get; set; }
        public int? TotalParticipantCount { get; set; }
    }

    public class AttendanceRecord : Entity
    {
        public string EmailAddress { get; set; }
        public Identity Identity { get; set; }
        public string Role { get; set; }
        public int? TotalAttendanceInSeconds { get; set; }
    }

    public class Chat : Entity
    {
        public ChatType? ChatType { get; set; }
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastUpdatedDateTime { get; set; }
        public IChatMembersCollectionPage Members { get; set; }
        public string Topic { get; set; }
        public string WebUrl { get; set; }
    }

    public class ConversationMember : Entity
    {
        public string DisplayName { get; set; }
        public IEnumerable<string> Roles { get; set; }
    }

    public class AadUserConversationMember : ConversationMember
    {
        public AadUserConversationMember() { ODataType = "#microsoft.graph.aadUserConversationMember"; }

        public string Email { get; set; }
        public string TenantId { get; set; }
        public string UserId { get; set; }
    }
}
