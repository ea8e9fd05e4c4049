/*
 * Fills a test's detail-tab properties. The base item properties are loaded first, then the test
 * is fetched for the given user and version. Question count, result calculation settings,
 * thresholds, time limit, type and maximum executions are then copied into the props. Poll tests
 * receive only question count and maximum executions.
 */
using System;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.ViewModelManager;
using Veldabex.Web.UI.ViewModel.Tabs;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.Web.UI.ViewModel;

namespace Veldabex.BizObjects.Tas.ViewModelManager
{
    public static class LoadDetailTestInfoProperties
    {
        internal static class Columns
        {
            public const string QUESTIONCOUNT = "questionCount";
            public const string SUMMARYTRESHOLD = "summaryThreshold";
            public const string TIMELIMIT = "timeLimit";
            public const string TESTTYPE = "testType";
        }

        public static void Load(
            Guid itemId,
            int? version,
            DetailTestInfoTab.Properties props,
            AppUser user)
        {
            LoadBaseDetailItemProperties.Load(itemId, version, props);

            // A missing version is passed to the data layer as -1.
            Test test = new DataLayerDb().GetTestByUser(
                itemId,
                version.HasValue ? version.Value : -1,
                SerializeOptions.Default,
                user
                );

            // When no test is found, props keep only what the base loader set.
            if (test != null)
            {
                props.QuestionCount.SetValue(test.GetQuestionCount());

                if (test.Mode != Test.TestMode.Poll)
                {
                    props.SummaryResultCalculationMode.SetValue(test.ResultCalculationMode == Test.TestResultCalulcationMode.Summary);

                    // Only one threshold family is filled: by-subject-group tests set the main and
                    // other group thresholds, every other mode sets the summary threshold. A null
                    // threshold leaves its property untouched.
                    if (test.ResultCalculationMode == Test.TestResultCalulcationMode.BySubjectGroup)
                    {
                        if (test.MainSubjectGroupThreshold != null)
                        {
                            props.MainSubjectGroupThreshold.SetValue(test.MainSubjectGroupThreshold);
                        }
                        if (test.OtherSubjectGroupsThreshold != null)
                        {
                            props.OtherSubjectGroupsThreshold.SetValue(test.OtherSubjectGroupsThreshold);
                        }
                    }
                    else
                    {
                        if (test.SummaryPassingThreshold != null)
                        {
                            props.SummaryThreshold.SetValue(test.SummaryPassingThreshold);
                        }
                    }

                    // The stored limit is divided by 60, so 5400 becomes 90; a null limit stays
                    // null.
                    props.TimeLimit.SetValue(test.TimeLimit == null ? (int?)null : test.TimeLimit / 60);
                    props.TestType.SetValue(test.Mode.ToString());
                }

                // Set for every found test, polls included.
                props.MaxNumExecutions.SetValue(test.MaximumExecutions);
            }
        }
    }
}
