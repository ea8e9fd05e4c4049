/*
 * Builds a JSON-ready participant from a Graph meeting participant, copying identity and UPN and
 * reducing its role to two possible names.
 */
using Microsoft.Graph;
using System.Text.Json.Serialization;

namespace Veldabex.BizObjects.MsTeams {

	public class MeetingParticipantJson {
		public MeetingParticipantJson(MeetingParticipantInfo attendee) {
			Identity = attendee.Identity;
			Upn = attendee.Upn;
			// Any set role other than Attendee, such as Presenter, becomes "coorganizer"; Attendee
			// gives "attendee", and no role leaves Role null.
			if (attendee.Role.HasValue && attendee.Role != OnlineMeetingRole.Attendee) {
				Role = "coorganizer";
			} else {
				Role = attendee.Role?.ToString().ToLower();
			}
		}

		[JsonPropertyName("identity")]
		public IdentitySet Identity { get; set; }

		[JsonPropertyName("role")]
		public string Role { get; set; }

		[JsonPropertyName("upn")]
		public string Upn { get; set; }
	}

}
