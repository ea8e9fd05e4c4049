/*
 * Implements IWbtWebPlayerConfig with no players: an empty player list and an empty AllWbtPlayers.
 */
using System.Collections.Generic;

using Veldabex.Core.Configuration;

namespace Veldabex.BizObjects.Configuration
{
    public class WbtWebPlayerEmptyConfigProvider : IWbtWebPlayerConfig
    {
        /// <summary>
        /// The same instances are returned on every access, so items added by callers remain.
        /// </summary>
        private readonly List<WbtPlayer> _wbtPlayers = new List<WbtPlayer>();

        private readonly AllWbtPlayers _allWbtPlayers = new AllWbtPlayers();

        public WbtWebPlayerEmptyConfigProvider()
        { }

        public AllWbtPlayers AllWbtPlayers => _allWbtPlayers;

        public List<WbtPlayer> WbtPlayers => _wbtPlayers;
    }
}
