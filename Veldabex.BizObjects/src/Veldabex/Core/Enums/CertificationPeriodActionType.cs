namespace Veldabex.Core.Enums
{
    /// <summary>
    /// What started a user's new certification period (sp_UpdateCertificationPeriod's
    /// @periodActionType).
    /// </summary>
    public enum CertificationPeriodActionType
    {
    }
}
