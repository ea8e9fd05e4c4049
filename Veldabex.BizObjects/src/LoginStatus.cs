namespace Veldabex.BizObjects
{
    /// <summary>
    /// Outcome of a login attempt; sp_IsUserBlocked answers with these numbers.
    /// </summary>
    public enum LoginStatus
    {
        Success = 0,
        Failed = 1,
        Blocked = 2,
        AccountExpired = 3
    }
}
