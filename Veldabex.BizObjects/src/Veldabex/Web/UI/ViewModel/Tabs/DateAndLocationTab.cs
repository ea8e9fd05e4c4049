/*
 * Holds a training event's date-and-location tab data: six settable DataTables for the related
 * lists and two string PropertyValues for the location and date text.
 */
using System.Data;
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The date-and-location tab of a training event.
    /// </summary>
    public class DateAndLocationTab
    {
        public class Properties
        {
            /// <summary>
            /// The tables are not created here and stay null until a caller sets them.
            /// </summary>
            public DataTable Locations { get; set; }

            public DataTable Hotels { get; set; }

            public DataTable OvernightDates { get; set; }

            public DataTable Trainers { get; set; }

            public DataTable TrainingRooms { get; set; }

            public DataTable ContactPersons { get; set; }

            public PropertyValue<string, string> Location { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Date { get; } = new PropertyValue<string, string>();
        }
    }
}
