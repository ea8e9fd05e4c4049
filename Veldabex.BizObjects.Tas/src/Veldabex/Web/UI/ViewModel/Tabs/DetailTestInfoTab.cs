/*
 * Declares read-only holders for the values on a test's details tab, added to the ones the base
 * class brings. Each holder is created once when a Properties object is built, so callers fill or
 * read the existing holder and never replace it. The first type argument is the value's own type,
 * nullable where a test may have no value.
 */
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The details tab of a test.
    /// </summary>
    public class DetailTestInfoTab
    {
        public class Properties : BaseDetailItemProperties
        {
            public PropertyValue<int, int> QuestionCount { get; } = new PropertyValue<int, int>();

            public PropertyValue<bool, bool> SummaryResultCalculationMode { get; } = new PropertyValue<bool, bool>();

            /// <summary>
            /// Unlike QuestionCount and SummaryThreshold, the first type argument here is int?, so
            /// these thresholds (like TimeLimit and MaxNumExecutions) can hold no value while the
            /// second stays int.
            /// </summary>
            public PropertyValue<int?, int> MainSubjectGroupThreshold { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int?, int> OtherSubjectGroupsThreshold { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int, int> SummaryThreshold { get; } = new PropertyValue<int, int>();

            public PropertyValue<int?, int> TimeLimit { get; } = new PropertyValue<int?, int>();

            public PropertyValue<string, string> TestType { get; } = new PropertyValue<string, string>();

            public PropertyValue<int?, int> MaxNumExecutions { get; } = new PropertyValue<int?, int>();
        }
    }
}
