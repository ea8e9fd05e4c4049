/*
 * Carries the three text values of an item's costs tab in its nested Properties class, each a
 * getter-only string PropertyValue created with the instance.
 */
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The costs tab of an item's info page.
    /// </summary>
    public class CostsTab
    {
        public class Properties
        {
            public PropertyValue<string, string> Costs { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Cancelation { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Prerequisites { get; } = new PropertyValue<string, string>();
        }
    }
}
