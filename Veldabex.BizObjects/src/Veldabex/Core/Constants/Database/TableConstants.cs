/*
 * Gathers the versioned table names as string constants, one per table, for passing to the version
 * procedures.
 */
namespace Veldabex.Core.Constants.Database
{
    /// <summary>
    /// Names of the versioned tables, as the version procedures take them.
    /// </summary>
    public static class TableConstants
    {
        /// <summary>
        /// Each value keeps the table's tbl prefix; callers compile these strings in, so a change
        /// needs a rebuild of them.
        /// </summary>
        public const string Objects = "tblObjects";

        public const string Themes = "tblThemes";

        public const string ThemeStructures = "tblThemeStructures";

        public const string Modules = "tblModules";

        public const string ModuleItems = "tblModuleItems";

        public const string EduOffers = "tblEduOffers";

        public const string ExternalItems = "tblExternalItems";

        public const string Qualifications = "tblQualifications";

        public const string QualificationItems = "tblQualificationItems";

        public const string QualificationTargetGroups = "tblQualificationTargetGroups";

        /// <summary>
        /// The constant is singular, its value plural.
        /// </summary>
        public const string TargetGroup = "tblTargetGroups";

        public const string TargetGroupsOUPermissions = "tblTargetGroupsOUPermissions";
    }
}
