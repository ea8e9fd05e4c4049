/*
 * Holds the training title details tab in its nested Properties class, which the training event
 * details tab derives from and extends. Unlike the module, learning program and video tabs, it
 * does not derive from BaseDetailItemProperties, so it declares its own TrainerInfo.
 */
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The details tab of a training title.
    /// </summary>
    public class DetailTrainingTitleInfoTab
    {
        public class Properties
        {
            public PropertyValue<string, string> TargetBenefit { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Contents { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Target { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Referents { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> CancellationPolicy { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Requirements { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> TrainerInfo { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Tag { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Participants { get; } = new PropertyValue<string, string>();

            /// <summary>
            /// ParticipantCount is a string pair, so the count reaches the tab as text.
            /// </summary>
            public PropertyValue<string, string> ParticipantCount { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Approach { get; } = new PropertyValue<string, string>();

            /// <summary>
            /// TrainingType is the only integer pair here; every other member holds strings.
            /// </summary>
            public PropertyValue<int?, int> TrainingType { get; } = new PropertyValue<int?, int>();
        }
    }
}
