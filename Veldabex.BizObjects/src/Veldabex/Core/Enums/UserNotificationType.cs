namespace Veldabex.Core.Enums
{
    /// <summary>Kinds of notification a user is sent about an item (fn_IsItemNotified).</summary>
    public enum UserNotificationType
    {
    }
}
