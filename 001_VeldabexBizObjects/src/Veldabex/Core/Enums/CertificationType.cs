namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How an item's certification expires and is renewed, as tblItems stores it
    /// (certificationType). Unknown (also read as Undefined or None) is unset.
    /// </summary>
    public enum CertificationType
    {
        Unknown = 0,
        Undefined = Unknown,
        None = Unknown,
        DefinedPeriod = 1,
        DateSpan = DefinedPeriod,
        Anniversary = DefinedPeriod,
        CalendarYearlyFix = 2,
        CalendarYearly = CalendarYearlyFix,
        CalendarYearlyPeriodic = 3,
        CalendarYearlyStartupDate = CalendarYearlyPeriodic,
        AnniversaryYearly = CalendarYearlyPeriodic,
        TargetGroupDependendBasedOnCreationDate = 4,
        TargetGroupDependendBasedOnTargetGroupDefinition = 5
    }
}
