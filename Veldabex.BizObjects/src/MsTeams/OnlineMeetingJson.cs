/*
 * Meeting payload whose only property nests the participant list under "participants".
 */
using System.Text.Json.Serialization;

namespace Veldabex.BizObjects.MsTeams {

	public class OnlineMeetingJson {
		[JsonPropertyName("participants")]
		public MeetingParticipantsJson Participants { get; set; }
	}

}
