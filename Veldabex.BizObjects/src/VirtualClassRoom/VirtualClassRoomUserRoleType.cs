namespace Veldabex.BizObjects.VirtualClassRoom
{
    /// <summary>
    /// A user's role in a group of the virtual classroom; the values are the service's role numbers.
    /// </summary>
    public enum VirtualClassRoomUserRoleType
    {
        user = 0,
        assistant = 1,
        trainer = 2
    }
}
