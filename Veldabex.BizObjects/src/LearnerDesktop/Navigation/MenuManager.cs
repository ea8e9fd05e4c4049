using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.LearnerDesktop.Navigation
{
    /// <summary>
    /// The entries of a mandator's learner desktop menu, each opening a room; read once.
    /// </summary>
    public class MenuManager
    {
        private readonly Guid _mandatorId;
        private List<MenuEntry> _entries;

        public MenuManager(Guid mandatorId)
        {
            _mandatorId = mandatorId;
        }

        /// <summary>
        /// A menu of the given entries.
        /// </summary>
        public MenuManager(IEnumerable<MenuEntry> entries)
        {
            _entries = entries.ToList();
        }

        public IReadOnlyList<MenuEntry> Entries
        {
            get
            {
                if (_entries == null)
                {
                    using (var conn = Database.CreateConnection())
                    {
                        conn.Open();
                        _entries = conn.Query<MenuEntry>("sp_GetMenuEntries", new { mandator_id = _mandatorId }, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout).ToList();
                    }
                }
                return _entries;
            }
        }

        /// <summary>
        /// The first entry that opens the room; null where the menu has none.
        /// </summary>
        public MenuEntry GetMenuEntryByRoomCodeKey(string roomCodeKey)
        {
            return Entries.FirstOrDefault(e => string.Equals(e.RoomCodeKey, roomCodeKey, StringComparison.OrdinalIgnoreCase));
        }
    }
}
