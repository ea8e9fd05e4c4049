namespace Veldabex.Core.Enums
{
    /// <summary>
    /// Sort orders of a learner's item lists, sent to the database as @sorting.
    /// </summary>
    public enum ItemsSorting
    {
        /// <summary>Most recently added first.</summary>
        Newest = 0,
        Oldest = 1,
        ByTitle = 2,
        ByTitleDesc = 3
    }
}
