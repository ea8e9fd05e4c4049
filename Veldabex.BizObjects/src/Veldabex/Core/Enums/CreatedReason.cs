namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Why a user's item status was created or changed; the value is stored as the status entry's
    /// createdReason_id.
    /// </summary>
    public enum CreatedReason
    {
        /// <summary>The user was assigned to an external item.</summary>
        ExternalItemAssigned = 1,
        /// <summary>A training action (booking, participation ...) was registered for the user.</summary>
        RegisteredTrainingAction = 2
    }
}
