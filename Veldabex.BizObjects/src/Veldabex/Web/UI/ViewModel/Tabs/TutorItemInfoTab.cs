/*
 * Describes one tutor of an item through the nested Properties class: name parts, e-mail, online
 * flag and user id, each a getter-only PropertyValue created with the instance.
 */
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// One tutor of an item.
    /// </summary>
    public class TutorItemInfoTab
    {
        public class Properties
        {
            public PropertyValue<string, string> Title { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> FirstName { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> LastName { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Email { get; } = new PropertyValue<string, string>();

            public PropertyValue<bool?, bool> IsOnline { get; } = new PropertyValue<bool?, bool>();

            /// <summary>
            /// UserId is a nullable int pair, unlike the Guid ids in the other tabs.
            /// </summary>
            public PropertyValue<int?, int> UserId { get; } = new PropertyValue<int?, int>();
        }
    }
}
