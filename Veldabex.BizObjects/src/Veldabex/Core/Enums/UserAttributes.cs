namespace Veldabex.Core.Enums
{
    /// <summary>Yes/no attributes a user can carry, stored by name.</summary>
    public enum UserAttributes
    {
        /// <summary>The user belongs to the platform operator's own staff.</summary>
        IsInternalVeldabexUser
    }
}
