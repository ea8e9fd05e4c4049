namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How a user's record is kept: by hand in the administration, or by the Azure AD sync.
    /// </summary>
    public enum TgAssignmentType
    {
        Manual = 0,
        AzureSync = 1
    }
}
