// Stand-in for the Microsoft Graph service and its 4.x client: the enumerations the callers use.
using System.Text.Json.Serialization;

namespace Microsoft.Graph
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OnlineMeetingRole { Attendee, Presenter, UnknownFutureValue, Producer, Coorganizer }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum OnlineMeetingPresenters { Everyone, Organization, RoleIsPresenter, Organizer, UnknownFutureValue }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MeetingChatMode { Enabled, Disabled, Limited, UnknownFutureValue }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum LobbyBypassScope { Organizer, Organization, OrganizationAndFederated, Everyone, UnknownFutureValue, Invited, OrganizationExcludingGuests }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ChatType { OneOnOne, Group, Meeting, UnknownFutureValue }
}
