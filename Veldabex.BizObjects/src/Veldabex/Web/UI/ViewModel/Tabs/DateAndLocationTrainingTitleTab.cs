/*
 * Describes one training event row in a training title's dates-and-locations list through the
 * nested Properties class. Every member is a getter-only PropertyValue created with the instance,
 * pairing a nullable with a non-null type, so callers fill values in place rather than assign new
 * ones. Dates, seat counts, overnight options, booking deadlines and expectations sit beside the
 * ids that tie the row to its title and module.
 */
using System;
using Veldabex.Core.Properties;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// One training event in the dates-and-locations list of a training title.
    /// </summary>
    public class DateAndLocationTrainingTitleTab
    {
        public class Properties
        {
            /// <summary>
            /// ItemId is the event's own id, kept apart from TrainingTitleId and ModuleId at the
            /// end.
            /// </summary>
            public PropertyValue<Guid?, Guid> ItemId { get; } = new PropertyValue<Guid?, Guid>();

            public PropertyValue<string, string> Title { get; } = new PropertyValue<string, string>();

            public PropertyValue<DateTime?, DateTime> StartDate { get; } = new PropertyValue<DateTime?, DateTime>();

            public PropertyValue<DateTime?, DateTime> EndDate { get; } = new PropertyValue<DateTime?, DateTime>();

            public PropertyValue<string, string> Location { get; } = new PropertyValue<string, string>();

            public PropertyValue<string, string> Hotel { get; } = new PropertyValue<string, string>();

            public PropertyValue<int?, int> EducationTime { get; } = new PropertyValue<int?, int>();

            public PropertyValue<string, string> TrainingEventUserStatus { get; } = new PropertyValue<string, string>();

            /// <summary>
            /// The seat and wait list counts are nullable integer pairs, so a row can carry no
            /// count.
            /// </summary>
            public PropertyValue<int?, int> FreeSeatsCount { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int?, int> WaitListCount { get; } = new PropertyValue<int?, int>();

            public PropertyValue<int?, int> FreeWaitListCount { get; } = new PropertyValue<int?, int>();

            /// <summary>
            /// Both deadlines are date-time pairs of the same kind as StartDate and EndDate.
            /// </summary>
            public PropertyValue<DateTime?, DateTime> LatestCancelation { get; } = new PropertyValue<DateTime?, DateTime>();

            public PropertyValue<DateTime?, DateTime> LatestBookingDate { get; } = new PropertyValue<DateTime?, DateTime>();

            public PropertyValue<bool?, bool> HasOvernightInformation { get; } = new PropertyValue<bool?, bool>();

            public PropertyValue<int?, int> OvernightOption { get; } = new PropertyValue<int?, int>();

            /// <summary>
            /// Here CancellationPolicy and Requirements are boolean pairs, while the training title
            /// details tab holds members of the same names as strings.
            /// </summary>
            public PropertyValue<bool?, bool> CancellationPolicy { get; } = new PropertyValue<bool?, bool>();

            public PropertyValue<bool?, bool> Requirements { get; } = new PropertyValue<bool?, bool>();

            public PropertyValue<bool?, bool> IsExpectationMandatory { get; } = new PropertyValue<bool?, bool>();

            public PropertyValue<string, string> Expectations { get; } = new PropertyValue<string, string>();

            public PropertyValue<Guid?, Guid> TrainingTitleId { get; } = new PropertyValue<Guid?, Guid>();

            public PropertyValue<Guid?, Guid> ModuleId { get; } = new PropertyValue<Guid?, Guid>();
        }
    }
}
