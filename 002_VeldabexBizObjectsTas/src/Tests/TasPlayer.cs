namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// The player a test runs in; stored as an int.
    /// </summary>
    public enum TasPlayer
    {
        Standard = 0,
        React = 1
    }
}
