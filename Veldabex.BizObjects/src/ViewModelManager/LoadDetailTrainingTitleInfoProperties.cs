/*
 * Copies a training title's descriptive fields into the title info tab, one property per column.
 * Each property is set only when its column is not null.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadDetailTrainingTitleInfoProperties
    {
        public static void Load(Guid id, DetailTrainingTitleInfoTab.Properties props)
        {
            // The second argument is passed as null, and a null row leaves props unchanged. The
            // training detail loader also calls this with its own props and then overwrites some
            // of these fields.
            var row = BOTraining.SelectTitle(id, null);
            if (row != null)
            {
                if (!row.IsNull(Columns.TARGETBENEFIT))
                {
                    props.TargetBenefit.SetValue(row[Columns.TARGETBENEFIT].ToString());
                }

                if (!row.IsNull(Columns.CONTENTS))
                {
                    props.Contents.SetValue(row[Columns.CONTENTS].ToString());
                }

                if (!row.IsNull(Columns.TARGET))
                {
                    props.Target.SetValue(row[Columns.TARGET].ToString());
                }

                if (!row.IsNull(Columns.REFERENTEN))
                {
                    props.Referents.SetValue(row[Columns.REFERENTEN].ToString());
                }

                if (!row.IsNull(Columns.CANCELLATIONPOLICY))
                {
                    props.CancellationPolicy.SetValue(row[Columns.CANCELLATIONPOLICY].ToString());
                }

                if (!row.IsNull(Columns.REQUIREMENTS))
                {
                    props.Requirements.SetValue(row[Columns.REQUIREMENTS].ToString());
                }

                // When the training detail loader calls this method, it afterwards clears
                // TrainerInfo and Tag and sets them again from the training.
                if (!row.IsNull(Columns.TRAINERINFO))
                {
                    props.TrainerInfo.SetValue(row[Columns.TRAINERINFO].ToString());
                }

                if (!row.IsNull(Columns.TAG))
                {
                    props.Tag.SetValue(row[Columns.TAG].ToString());
                }

                if (!row.IsNull(Columns.PARTICIPANTS))
                {
                    props.Participants.SetValue(row[Columns.PARTICIPANTS].ToString());
                }

                if (!row.IsNull(Columns.PARTICIPANTCOUNT))
                {
                    props.ParticipantCount.SetValue(row[Columns.PARTICIPANTCOUNT].ToString());
                }

                if (!row.IsNull(Columns.APPROACH))
                {
                    props.Approach.SetValue(row[Columns.APPROACH].ToString());
                }

                if (!row.IsNull(Columns.TRAININGTYPE))
                {
                    // Unlike the text fields, the type id is unboxed straight to int, so the
                    // column must hold a boxed int. Another numeric type, such as long or decimal,
                    // throws InvalidCastException.
                    props.TrainingType.SetValue((int)row[Columns.TRAININGTYPE]);
                }
            }
        }

        /// <summary>
        /// Several constant names differ from the column text they hold: TARGETBENEFIT is
        /// "objective", REFERENTEN is "trainers" and TRAININGTYPE is "trainingType_id". The row is
        /// indexed by the string, not the name.
        /// </summary>
        internal static class Columns
        {
            public const string TARGETBENEFIT = "objective";

            public const string CONTENTS = "contents";

            public const string REFERENTEN = "trainers";

            public const string TARGET = "target";

            public const string CANCELLATIONPOLICY = "cancellationPolicy";

            public const string REQUIREMENTS = "requirements";

            public const string TRAINERINFO = "trainerInfo";

            public const string TAG = "tag";

            public const string PARTICIPANTS = "participants";

            public const string PARTICIPANTCOUNT = "participantCount";

            public const string APPROACH = "approach";

            public const string TRAININGTYPE = "trainingType_id";
        }
    }
}
