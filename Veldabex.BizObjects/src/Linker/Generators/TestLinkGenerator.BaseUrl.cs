using Veldabex.Core.Enums;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Linker.Generators
{
    public partial class TestLinkGenerator
    {
        /// <summary>
        /// The info page of the test (or poll) in its room, with the edu offer and module the test
        /// is opened from and the room's menu entry.
        /// </summary>
        private string BaseUrl
        {
            get
            {
                var room = GetRoom();
                var url = LinkBuilder.AddQueryParam("~/Desktop.aspx", UrlParams.Room, room, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.SubRoom, _itemType == ItemType.Poll ? "PollInfo" : "TestInfo", true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.Item, _testId, true);
                url = LinkBuilder.AddQueryParam(url, UrlParams.ItemType, (int)_itemType, true);
                if (!string.IsNullOrEmpty(_eduOffer_id))
                {
                    url = LinkBuilder.AddQueryParam(url, UrlParams.EduOffer, _eduOffer_id, true);
                }
                if (!string.IsNullOrEmpty(_module_id))
                {
                    url = LinkBuilder.AddQueryParam(url, UrlParams.Module, _module_id, true);
                }
                return addMenuParam(url, _mandator.MenuManager.GetMenuEntryByRoomCodeKey(room)?.Id);
            }
        }
    }
}
