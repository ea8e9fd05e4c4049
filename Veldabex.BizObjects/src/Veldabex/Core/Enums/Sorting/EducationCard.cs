namespace Veldabex.Core.Enums.Sorting
{
    /// <summary>
    /// Sort orders of the education card, sent to the database as @sortOrder. Each descending
    /// entry follows its ascending one (BOEducationCard.DetermineSortSpec adds 1 for "desc").
    /// </summary>
    public enum EducationCard
    {
        ByTitle = 0,
        ByTitleDesc = 1,
        ByDate = 2,
        ByDateDesc = 3
    }
}
