using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The details tab of a training event: its title's details and its own.
    /// </summary>
    public class DetailTrainingInfoTab
    {
        public class Properties : DetailTrainingTitleInfoTab.Properties
        {
            public PropertyValue<string, string> CourseUnits { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> MainFocus { get; } = new PropertyValue<string, string>();
        }
    }
}
