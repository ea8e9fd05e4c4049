/*
 * Fills the training detail tab from the training row. The linked title's details are loaded into
 * the same props first, and training-level values are layered over them. Trainer info and tag are
 * reset before being read from the training, so the title's values for those two fields never
 * survive. Course units and main focus are overwritten only when the training has a value for
 * them.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadDetailTrainingInfoProperties
    {
        public static void Load(Guid mandator_id, Guid id, int? version, int? userId, DetailTrainingInfoTab.Properties props)
        {
            // A null row leaves props unchanged, title details included.
            var row = BOTraining.Select(mandator_id, id, version, userId);
            if (row != null)
            {
                // Auch weitere Titelinformationen laden
                if (!row.IsNull(Columns.TRAININGTITLE_ID))
                {
                    // Die Titel Informationen laden
                    ViewModelManager.LoadDetailTrainingTitleInfoProperties.Load(row[Columns.TRAININGTITLE_ID].GetGuid(), props);
                }

                // Infos die evtl im Training selbst überschrieben wurden
                props.TrainerInfo.SetValue(string.Empty);
                props.Tag.SetValue(string.Empty);

                // A null or empty value in the training leaves the field at the empty string set
                // just above.
                if (!row.IsNull(Columns.TRAINERINFO) && !string.IsNullOrEmpty(row[Columns.TRAINERINFO].ToString()))
                {
                    props.TrainerInfo.SetValue(row[Columns.TRAINERINFO].ToString());
                }

                if (!row.IsNull(Columns.TAG) && !string.IsNullOrEmpty(row[Columns.TAG].ToString()))
                {
                    props.Tag.SetValue(row[Columns.TAG].ToString());
                }

                // Null course units or main focus keep the value the field already had.
                if (!row.IsNull(Columns.COURSEUNITS))
                {
                    props.CourseUnits.SetValue(row[Columns.COURSEUNITS].ToString());
                }

                if (!row.IsNull(Columns.MAINFOCUSTITLE))
                {
                    props.MainFocus.SetValue(row[Columns.MAINFOCUSTITLE].ToString());
                }
            }
        }

        internal static class Columns
        {
            public const string COURSEUNITS = "courseunits";

            public const string MAINFOCUSTITLE = "mainFocusTitle";

            public const string TRAININGTITLE_ID = "trainingTitle_id";

            public const string TRAINERINFO = "trainerInfo";

            public const string TAG = "tag";
        }
    }
}
