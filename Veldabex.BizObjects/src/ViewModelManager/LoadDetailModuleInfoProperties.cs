/*
 * Fills the module detail tab. The shared base item fields come first, then four text fields from
 * the module row for the requested version.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadDetailModuleInfoProperties
    {
        public static void Load(Guid itemId, int? version, DetailModuleInfoTab.Properties props)
        {
            LoadBaseDetailItemProperties.Load(itemId, version, props);
            // The item id is passed as a string with a null second argument. A null row leaves
            // only the base fields set, and each DBNull column leaves its own field unchanged.
            var row = BOModules.Instance.GetModule(itemId.ToString(), null, version);
            if (row != null)
            {
                if (row[Columns.TARGET] != DBNull.Value)
                {
                    props.LearningTarget.SetValue(row[Columns.TARGET].ToString());
                }

                if (row[Columns.PARTICIPANTS] != DBNull.Value)
                {
                    props.Participants.SetValue(row[Columns.PARTICIPANTS].ToString());
                }

                if (row[Columns.COURSEUNITS] != DBNull.Value)
                {
                    props.CourseUnits.SetValue(row[Columns.COURSEUNITS].ToString());
                }

                if (row[Columns.TRAINERS] != DBNull.Value)
                {
                    props.Trainers.SetValue(row[Columns.TRAINERS].ToString());
                }
            }
        }

        /// <summary>
        /// These are the column names read from the row that GetModule returns.
        /// </summary>
        internal static class Columns
        {
            public const string TARGET = "target";

            public const string PARTICIPANTS = "participants";

            public const string TRAINERS = "trainers";

            public const string COURSEUNITS = "courseUnits";
        }
    }
}
