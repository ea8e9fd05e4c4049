namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Level at which an item type's access right is configured.
    /// </summary>
    public enum AuthorizationLevel
    {
        Global,
        OrgUnit
    }
}
