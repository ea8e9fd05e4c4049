using System.Collections.Generic;

namespace Veldabex.Core.Configuration
{
    /// <summary>
    /// Source of the configured WBT web players.
    /// </summary>
    public interface IWbtWebPlayerConfig
    {
        AllWbtPlayers AllWbtPlayers { get; }

        List<WbtPlayer> WbtPlayers { get; }
    }
}
