namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How the recertification period of an item is counted; stored as tblItems.certificationType.
    /// </summary>
    public enum CertificationType
    {
        /// <summary>Not set: the stored procedure's default applies.</summary>
        Unknown = 0,
        /// <summary>The period runs from the date the learner completed the item.</summary>
        Anniversary = 1,
        /// <summary>The period ends with a calendar year.</summary>
        CalendarYearly = 2,
        /// <summary>Calendar years counted from a start year in a fixed interval.</summary>
        CalendarYearlyStartupDate = 3
    }
}
