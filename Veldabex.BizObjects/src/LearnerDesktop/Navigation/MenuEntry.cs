namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    /// <summary>
    /// One entry of the learner desktop menu and the room it opens.
    /// </summary>
    public class MenuEntry
    {
        public int Id { get; set; }
        public string RoomCodeKey { get; set; }
    }
}
