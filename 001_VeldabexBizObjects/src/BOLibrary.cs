namespace Veldabex.BizObjects
{
    /// <summary>
    /// The file libraries of a mandator.
    /// </summary>
    public class BOLibrary
    {
        /// <summary>
        /// The kind of library; the number is the procedures' libraryType_id.
        /// </summary>
        public enum LibraryType
        {
            Library = 1,
            Documents = 2
        }
    }
}
