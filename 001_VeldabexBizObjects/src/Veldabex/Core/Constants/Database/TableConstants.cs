namespace Veldabex.Core.Constants.Database
{
    /// <summary>
    /// Names of the versioned tables, as the version procedures take them.
    /// </summary>
    public static class TableConstants
    {
        public const string Objects = "tblObjects";
    }
}
