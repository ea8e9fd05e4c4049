using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One row of tblEduOffers as it is versioned.
    /// </summary>
    public class EduOffer
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        public int Version { get; set; }

        public int? SortOrder { get; set; }

        public Enums.MandatorySelection IsMandatory { get; set; }

        public int? Weight { get; set; }
    }
}
