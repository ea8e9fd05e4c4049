using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The details tab of a learning program.
    /// </summary>
    public class DetailThemeInfoTab
    {
        public class Properties : BaseDetailItemProperties
        {
            public PropertyValue<string, string> LearningObjective { get; } = new PropertyValue<string, string>();
        }
    }
}
