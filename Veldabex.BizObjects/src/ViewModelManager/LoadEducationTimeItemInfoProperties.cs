/*
 * Copies one user's requalification state for an item and version into the education time tab,
 * setting some plain properties directly and others through SetValue.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using WELRODOR.Utils;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadEducationTimeItemInfoProperties
    {
        public static void Load(Guid id, int userId, int? version, EducationTimeItemInfoTab.Properties props)
        {
            var row = BOCreditPoints.GetUserItemRequalificationInfo(userId, id, version);
            // A null row leaves every field as it was. Only the period type has an explicit
            // fallback of 0; the other values are read without a default.
            if (row != null)
            {
                props.ReQualificationType = CommonHelper.GetInt(row[Columns.QUALIFICATIONTYPE], 0);
                props.ReQualificationMonths = CommonHelper.GetInt(row[Columns.EDUCATIONTIMESPANMONTHS]);
                props.ReadyForEducationTime = CommonHelper.GetDate(row[Columns.READYFORNEWEDUCATIONTIME]);
                props.Version = CommonHelper.GetInt(row[Columns.VERSION]);
                props.AvailableEducationTime.SetValue(CommonHelper.GetInt(row[Columns.EDUCATIONTIME]));
                props.LastScoreDate = CommonHelper.GetDate(row[Columns.LASTSCOREDATE]);
                // HasOnlyModuleScoring is true only when the column equals 1. Any other value, or
                // null, gives false.
                props.HasOnlyModuleScoring = (CommonHelper.GetInt(row[Columns.HASONLYMODULEEDUCATIONTIME], 0) == 1);
                // AdditionalETForEachTraining is read from the column named canRescore.
                props.AdditionalETForEachTraining.SetValue(CommonHelper.GetBool(row[Columns.ADDITIONALEDUCATIONTIMEPEREVENT]));
            }
        }

        internal static class Columns
        {
            public const string QUALIFICATIONTYPE = "requalificationPeriodType";

            public const string EDUCATIONTIMESPANMONTHS = "newcreditPointsSpanMonths";

            public const string VERSION = "mainVersion";

            public const string READYFORNEWEDUCATIONTIME = "readyForNewScoreDate";

            public const string LASTSCOREDATE = "lastScoreDate";

            public const string EDUCATIONTIME = "educationTime";

            public const string HASONLYMODULEEDUCATIONTIME = "hasOnlyModuleScoring";

            public const string ADDITIONALEDUCATIONTIMEPEREVENT = "canRescore";
        }
    }
}
