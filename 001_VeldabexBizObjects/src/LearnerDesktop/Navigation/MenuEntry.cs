namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    /// <summary>
    /// One entry of the learner desktop's menu and the room it opens.
    /// </summary>
    public class MenuEntry
    {
        public MenuEntry(int id, string roomCodeKey)
        {
            Id = id;
            RoomCodeKey = roomCodeKey;
        }

        public int Id { get; }

        public string RoomCodeKey { get; }
    }
}
