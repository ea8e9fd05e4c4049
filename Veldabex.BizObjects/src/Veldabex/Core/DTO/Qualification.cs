/*
 * Carries one versioned qualification row with its assigned target groups, items and exchangers,
 * with no logic of its own.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblQualifications as it is versioned, with the items and target groups assigned.
    /// </summary>
    public class Qualification
    {
        public Guid Id { get; set; }

        public int Version { get; set; }

        public string CodeKey { get; set; }

        public int? MinTime { get; set; }

        public int? MinTimeYearly { get; set; }

        public int? QualificationPeriodMonths { get; set; }

        public byte QualificationPeriodBeginning { get; set; }

        public bool UserQualificationPeriodsStarted { get; set; }

        public int? RollingPeriodMonths { get; set; }

        public bool SaveEducationTimeFromTransitionalYear { get; set; }

        /// <summary>
        /// No constructor creates these collections, so each starts null and must be checked before
        /// use.
        /// </summary>
        public List<int> AssignedTargetGroups { get; set; }

        /// <summary>
        /// Keyed by item id, so an item appears at most once.
        /// </summary>
        public Dictionary<Guid, string> ItemsAssigned { get; set; }

        public List<string> Exchangers { get; set; }
    }
}
