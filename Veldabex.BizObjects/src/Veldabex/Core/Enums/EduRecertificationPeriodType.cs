namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How an item's requalification period is counted (the item's requalificationPeriodType).
    /// </summary>
    public enum EduRecertificationPeriodType
    {
        /// <summary>Every assignment of the item gets new credit points after the span in months.</summary>
        NEW_CREDITS_FOR_ALL_ASSIGNMENTS = 2
    }
}
