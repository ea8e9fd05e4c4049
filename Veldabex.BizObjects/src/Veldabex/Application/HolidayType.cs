namespace Veldabex.Application
{
    /// <summary>
    /// A holiday on a fixed day of the year, or one a number of days away from Easter Sunday.
    /// </summary>
    public enum HolidayType
    {
        Fixed,
        EasterBased
    }
}
