namespace Veldabex.Core.Enums.Filtering
{
    /// <summary>Status filter of an education card (@statusFilter).</summary>
    public enum ItemsStatus
    {
        NoFilter = 0,
        Active = 1
    }
}
