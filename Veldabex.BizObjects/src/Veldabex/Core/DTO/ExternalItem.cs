/*
 * Carries one versioned external item row as plain properties, with no logic of its own.
 */
using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblExternalItems as it is versioned.
    /// </summary>
    public class ExternalItem
    {
        public Guid Id { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Both dates are nullable, so either end of the span may be left open.
        /// </summary>
        public DateTime? StartDate { get; set; }

        public DateTime? EndDate { get; set; }

        public string Target { get; set; }

        public string Organizer { get; set; }

        public string CourseUnits { get; set; }

        public string Location { get; set; }

        public Guid? ExternalItemCategoryId { get; set; }
    }
}
