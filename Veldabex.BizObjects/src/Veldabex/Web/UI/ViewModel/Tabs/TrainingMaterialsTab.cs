using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// One training material of a training event.
    /// </summary>
    public class TrainingMaterialsTab
    {
        public class Properties
        {
            public PropertyValue<string, string> Title { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> FileId { get; } = new PropertyValue<string, string>();
        }
    }
}
