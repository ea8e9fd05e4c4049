/*
 * Carries one versioned module row as plain properties, with no logic of its own. Availability can
 * be given as week counts or as dates, each nullable, beside the TimeRestrictionType that sits
 * with them.
 */
using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblModules as it is versioned.
    /// </summary>
    public class Module
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public int SortOrder { get; set; }

        public Enums.ModuleTimeRestrictionType TimeRestrictionType { get; set; }

        public int? AvailableFromWeeks { get; set; }

        public int? AvailableToWeeks { get; set; }

        public DateTime? AvailableFrom { get; set; }

        public DateTime? AvailableTo { get; set; }

        public int? ScoringMode { get; set; }

        public bool AddItemScoreToModuleScore { get; set; }

        /// <summary>
        /// Participants, CourseUnits and Trainers are plain strings; nothing here parses them.
        /// </summary>
        public string Participants { get; set; }

        public string CourseUnits { get; set; }

        public string Trainers { get; set; }

        public bool IsCurriculum { get; set; }

        public string Target { get; set; }

        public bool ShowInAppointments { get; set; }

        /// <summary>
        /// The notification switches are bool?, so null is a third state beside on and off.
        /// </summary>
        public bool? NotificationEnabled { get; set; }

        public int? NotificationStartWeeks { get; set; }

        public int? NotificationEndWeeks { get; set; }

        public int? RepeatNotificationInWeeks { get; set; }

        public bool? AvailabilityNotificationEnabled { get; set; }

        public bool CountAllTrainingTitlesForStatus { get; set; }

        /// <summary>
        /// Not nullable; an unset value holds the enum's zero value, as does
        /// LearningPathBackgroundType.
        /// </summary>
        public Enums.ModuleViewMode ViewMode { get; set; }

        public Enums.LearningPathBackgroundType LearningPathBackgroundType { get; set; }

        public Guid? ChatId { get; set; }
    }
}
