using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One version of a target group (tblTargetGroup). VersioningId keys the versions; Id is the
    /// number the first saved version gets and all its versions share.
    /// </summary>
    public class TargetGroup
    {
        public int? Id { get; set; }

        public Guid? VersioningId { get; set; }

        public int Version { get; set; }

        public int? MainVersion { get; set; }

        public Guid MandatorId { get; set; }

        public string Title { get; set; }

        public string TitleForLearnersAdmin { get; set; }

        public string Description { get; set; }

        public bool NoTestExpirationAlert { get; set; }

        public bool VisibleOnStartPage { get; set; }

        public int OwnerId { get; set; }

        public Enums.Right RightGlobal { get; set; }

        public int CurrentUserId { get; set; }

        public DateTime? Created { get; set; }

        public string CreatedBy { get; set; }

        public DateTime? Modified { get; set; }

        public string ModifiedBy { get; set; }
    }
}
