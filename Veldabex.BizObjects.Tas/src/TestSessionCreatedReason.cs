namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Why a test session row was written; stored as an int.
    /// </summary>
    public enum TestSessionCreatedReason
    {
        Undefined = 0
    }
}
