namespace Veldabex.BizObjects.VirtualClassRoom
{
    /// <summary>
    /// The session code with which the participants of a booking enter its room.
    /// </summary>
    public class VirtualClassRoomActivitySchedule
    {
        public string SessionCode { get; set; }
    }
}
