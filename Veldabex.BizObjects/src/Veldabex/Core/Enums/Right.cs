namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Access right on an item or object, ordered from none to full access.
    /// </summary>
    public enum Right
    {
        None = 0,
        NoAccess = None,
        View = 1,
        Read = View,
        Edit = 2,
        FullAccess = 3
    }
}
