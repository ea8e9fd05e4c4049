using System.Collections.Generic;

namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    /// <summary>
    /// The learner desktop page: builds the links to its rooms and sub-rooms.
    /// </summary>
    public interface ILearnerDesktopNavigationProvider
    {
        string ForwardLinkContentOnly(string roomName, string subRoomName, Dictionary<string, object> urlParams, bool contentOnly);

        string ForwardLinkContentOnly(string subRoomName, Dictionary<string, object> urlParams, bool contentOnly);

        SubRoom FindSubRoom(string subRoomName);
    }
}
