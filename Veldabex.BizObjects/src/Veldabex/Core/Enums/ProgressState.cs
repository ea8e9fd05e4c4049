namespace Veldabex.Core.Enums
{
    /// <summary>
    /// A learner's progress on an item, as the procedures return it in their "status" column and
    /// take it in status filters (dbo.typeIntList). None stands for no status at all.
    /// </summary>
    public enum ProgressState
    {
        None = 0,
        Untouched = 1,
        NotAttempted = 2,
        InProgress = 3,
        Passed = 4,
        Failed = 5,
        Booked = 6
    }
}
