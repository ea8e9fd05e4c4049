namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Which of a user's test sessions a statistics list shows; passed as an int.
    /// </summary>
    public enum VisibleState
    {
        All = 0,
        New = 1
    }
}
