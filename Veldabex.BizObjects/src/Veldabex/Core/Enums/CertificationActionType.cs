namespace Veldabex.Core.Enums
{
    /// <summary>What a recertification tile asks of the learner.</summary>
    public enum CertificationActionType
    {
        NeedsRecertification = 1
    }
}
