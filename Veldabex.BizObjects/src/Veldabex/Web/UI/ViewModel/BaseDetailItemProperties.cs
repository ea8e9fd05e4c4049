/*
 * Holds three string property values that the module, learning program and video detail tabs
 * inherit.
 */
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel
{
    /// <summary>
    /// The details every item's info tab shows.
    /// </summary>
    public class BaseDetailItemProperties
    {
        /// <summary>
        /// Each property is created once per instance and has no setter, so callers fill it rather
        /// than replace it.
        /// </summary>
        public PropertyValue<string, string> TrainerInfo { get; } = new PropertyValue<string, string>();

        public PropertyValue<string, string> CodeKey { get; } = new PropertyValue<string, string>();

        public PropertyValue<string, string> TutorInfo { get; } = new PropertyValue<string, string>();
    }
}
