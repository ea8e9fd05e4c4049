/*
 * Fills the theme detail tab with the shared base item fields, then the learning objective from
 * the theme row for the current user and version.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadDetailThemeInfoProperties
    {
        public static void Load(Guid itemId, int current_user_id, int? version, DetailThemeInfoTab.Properties props)
        {
            LoadBaseDetailItemProperties.Load(itemId, version, props);
            var row = BOTheme.SelectByID(itemId, current_user_id, version);
            if (row != null)
            {
                // A null row or a null objective leaves LearningObjective unchanged.
                if (!row.IsNull(Columns.LEARNINGOBJECTIVE))
                {
                    props.LearningObjective.SetValue(row[Columns.LEARNINGOBJECTIVE].ToString());
                }
            }
        }

        internal static class Columns
        {
            public const string LEARNINGOBJECTIVE = "learningObjective";
        }
    }
}
