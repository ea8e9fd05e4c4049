namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How the recertification period of an item is counted; stored as tblItems.certificationType.
    /// </summary>
    public enum CertificationType
    {
        /// <summary>Not set: the stored procedure's default applies.</summary>
        Unknown = 0,
        Undefined = Unknown,
        None = Unknown,
        /// <summary>The period runs from the date the learner completed the item.</summary>
        Anniversary = 1,
        DefinedPeriod = Anniversary,
        DateSpan = Anniversary,
        /// <summary>The period ends with a calendar year.</summary>
        CalendarYearly = 2,
        CalendarYearlyFix = CalendarYearly,
        /// <summary>Calendar years counted from a start year in a fixed interval.</summary>
        CalendarYearlyStartupDate = 3,
        CalendarYearlyPeriodic = CalendarYearlyStartupDate,
        AnniversaryYearly = CalendarYearlyStartupDate,
        /// <summary>The period depends on the learner's target group: from the learner's creation date.</summary>
        TargetGroupDependendBasedOnCreationDate = 4,
        /// <summary>The period depends on the learner's target group: as the target group defines it.</summary>
        TargetGroupDependendBasedOnTargetGroupDefinition = 5
    }
}
