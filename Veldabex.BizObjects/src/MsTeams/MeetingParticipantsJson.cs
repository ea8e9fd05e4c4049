/*
 * Serializes participants under "attendees"; the list starts empty, so entries can be added
 * without creating it first.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Veldabex.BizObjects.MsTeams {

	public class MeetingParticipantsJson {
		[JsonPropertyName("attendees")]
		public List<MeetingParticipantJson> Attendees { get; set; } = new List<MeetingParticipantJson>();
	}
}
