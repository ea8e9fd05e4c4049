using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    /// <summary>
    /// The learner desktop's menu of a mandator: its entries and the rooms they open.
    /// </summary>
    public class MenuManager
    {
        private readonly List<MenuEntry> _entries;

        public MenuManager(IEnumerable<MenuEntry> entries)
        {
            _entries = entries.ToList();
        }

        /// <summary>
        /// Reads the menu: every MenuEntry element below the root, as
        /// &lt;MenuEntry id="41" room="Forums" /&gt;.
        /// </summary>
        public static MenuManager Load(XElement menu)
        {
            return new MenuManager(menu.Descendants("MenuEntry").Select(element => new MenuEntry(
                CommonHelper.GetInt((string)element.Attribute("id"), 0), (string)element.Attribute("room"))));
        }

        /// <summary>
        /// The first entry that opens the room; null where the menu has none.
        /// </summary>
        public MenuEntry GetMenuEntryByRoomCodeKey(string roomCodeKey)
        {
            return _entries.FirstOrDefault(entry => string.Equals(entry.RoomCodeKey, roomCodeKey, StringComparison.OrdinalIgnoreCase));
        }
    }
}
