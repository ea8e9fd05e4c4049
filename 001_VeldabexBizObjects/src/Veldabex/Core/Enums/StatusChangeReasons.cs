namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Why a user's item status was changed; the value is stored as the status entry's
    /// createdReason_id.
    /// </summary>
    public enum StatusChangeReasons
    {
    }
}
