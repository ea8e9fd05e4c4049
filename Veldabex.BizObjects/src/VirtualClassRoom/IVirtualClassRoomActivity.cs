using System;

namespace Veldabex.BizObjects.VirtualClassRoom
{
    /// <summary>
    /// A booking of the virtual classroom: a room of a size for a group and a time range.
    /// </summary>
    public interface IVirtualClassRoomActivity
    {
        string ActivityID { get; set; }
        int? GroupID { get; set; }
        string Title { get; set; }
        DateTime? Start { get; set; }
        DateTime? End { get; set; }
        int StartBuffer { get; set; }
        int EndBuffer { get; set; }
        int RoomSize { get; set; }
    }
}
