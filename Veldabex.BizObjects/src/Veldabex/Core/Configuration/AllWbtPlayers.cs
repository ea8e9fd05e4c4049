namespace Veldabex.Core.Configuration
{
    /// <summary>
    /// The configuration file's element for settings that apply to all players.
    /// </summary>
    public class AllWbtPlayers
    {
    }
}
