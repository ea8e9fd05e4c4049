/*
 * Holds one user's education time tab data: plain settable requalification settings and dates,
 * plus two PropertyValue pairs for the available time and the per-training flag.
 */
using System;
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The education time (requalification) tab of an item for one user.
    /// </summary>
    public class EducationTimeItemInfoTab
    {
        public class Properties
        {
            /// <summary>
            /// ReQualificationType is a non-nullable int that defaults to zero, while the months
            /// and version may be null.
            /// </summary>
            public int ReQualificationType { get; set; }

            public int? ReQualificationMonths { get; set; }

            public DateTime? ReadyForEducationTime { get; set; }

            public int? Version { get; set; }

            public DateTime? LastScoreDate { get; set; }

            public bool HasOnlyModuleScoring { get; set; }

            public PropertyValue<int?, int> AvailableEducationTime { get; } = new PropertyValue<int?, int>();

            public PropertyValue<bool?, bool> AdditionalETForEachTraining { get; } = new PropertyValue<bool?, bool>();
        }
    }
}
