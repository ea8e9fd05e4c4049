namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Why a request was sent to the not-authorized page (passed to it as its "reason" parameter).
    /// </summary>
    public enum NotAuthorizedReason
    {
        LoginFailed = 1
    }
}
