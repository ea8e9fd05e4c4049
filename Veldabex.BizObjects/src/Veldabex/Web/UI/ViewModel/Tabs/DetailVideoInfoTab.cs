using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The details tab of a video and how far the user has watched it.
    /// </summary>
    public class DetailVideoInfoTab
    {
        public class Properties : BaseDetailItemProperties
        {
            public PropertyValue<string, string> LearningObjective { get; } = new PropertyValue<string, string>();

            public PropertyValue<int?, int> ThresholdPercentage { get; } = new PropertyValue<int?, int>();

            public PropertyValue<double?, double> CurrentStatusPercentage { get; } = new PropertyValue<double?, double>();

            public PropertyValue<string, string> VideoSeenTime { get; } = new PropertyValue<string, string>();
        }
    }
}
