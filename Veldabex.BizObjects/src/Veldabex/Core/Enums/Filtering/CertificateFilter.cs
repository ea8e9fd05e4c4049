namespace Veldabex.Core.Enums.Filtering
{
    /// <summary>Certificate filter of an education card (@certificateFilter).</summary>
    public enum CertificateFilter
    {
        NoFilter = 0,
        Received = 1,
        NotReceived = 2,
        NoneAssigned = 3
    }
}
