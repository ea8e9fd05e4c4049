/*
 * A plain property holder for IVirtualClassRoomActivity with no logic. GroupID, Start and End are
 * nullable, so an unset value stays distinct from zero or DateTime.MinValue.
 */
using System;

namespace Veldabex.BizObjects.VirtualClassRoom
{
    public class VirtualClassRoomActivity : IVirtualClassRoomActivity
    {
        public string ActivityID { get; set; }
        public int? GroupID { get; set; }
        public string Title { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? End { get; set; }
        public int StartBuffer { get; set; }
        public int EndBuffer { get; set; }
        public int RoomSize { get; set; }
    }
}
