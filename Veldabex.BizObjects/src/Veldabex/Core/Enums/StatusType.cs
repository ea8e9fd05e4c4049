namespace Veldabex.Core.Enums
{
    /// <summary>Whether a user has passed an item, as a user item's status column stores it.</summary>
    public enum StatusType
    {
        NotPassed = 0,
        Passed = 1
    }
}
