/*
 * Extends the shared detail properties with four string PropertyValues, so a module's details tab
 * carries trainer, code key and tutor info along with its own.
 */
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The details tab of a module.
    /// </summary>
    public class DetailModuleInfoTab
    {
        public class Properties : BaseDetailItemProperties
        {
            public PropertyValue<string, string> LearningTarget { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Participants { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> CourseUnits { get; } = new PropertyValue<string, string>();

            /// <summary>
            /// Trainers is a separate member from the inherited TrainerInfo; both exist on the same
            /// object.
            /// </summary>
            public PropertyValue<string, string> Trainers { get; } = new PropertyValue<string, string>();
        }
    }
}
