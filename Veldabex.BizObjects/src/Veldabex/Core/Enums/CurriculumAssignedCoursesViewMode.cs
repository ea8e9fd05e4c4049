namespace Veldabex.Core.Enums
{
    /// <summary>
    /// How the courses assigned in a curriculum are shown at first.
    /// </summary>
    public enum CurriculumAssignedCoursesViewMode
    {
        PercentageOfCompleteness,
        List
    }
}
