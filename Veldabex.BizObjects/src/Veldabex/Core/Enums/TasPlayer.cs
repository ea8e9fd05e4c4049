namespace Veldabex.Core.Enums
{
    /// <summary>
    /// The player a test runs in (player_id of the test): Plan1 is the classic page, Plan1a and
    /// Plan2 run in the React player.
    /// </summary>
    public enum TasPlayer
    {
        Plan1 = 0,
        Plan1a = 1,
        Plan2 = 2
    }
}
