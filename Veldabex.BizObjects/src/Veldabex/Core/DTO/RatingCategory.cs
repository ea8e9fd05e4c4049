/*
 * Plain data holder without logic: two ids, three optional text references, two display settings,
 * and created, modified and deleted groups, each pairing a date with a name and a user id.
 */
using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// One category learners rate items in (tblRatingCategories); its texts are resources in several
    /// languages, referenced by id.
    /// </summary>
    public class RatingCategory
    {
        public Guid Id { get; set; }

        public Guid MandatorId { get; set; }

        /// <summary>
        /// Being nullable, each of these three ids can be left empty on its own.
        /// </summary>
        public Guid? LocalizedTitleId { get; set; }

        public Guid? LocalizedTitleForLearnersId { get; set; }

        public Guid? LocalizedDescriptionId { get; set; }

        public bool IsCommentPossible { get; set; }

        public int SortOrder { get; set; }

        public DateTime? Created { get; set; }

        public string CreatedBy { get; set; }

        public int? CreatedByUserId { get; set; }

        public DateTime? Modified { get; set; }

        public string ModifiedBy { get; set; }

        public int? ModifiedByUserId { get; set; }

        /// <summary>
        /// These three deletion fields default to null; nothing here keeps them set together.
        /// </summary>
        public DateTime? Deleted { get; set; }

        public string DeletedBy { get; set; }

        public int? DeletedByUserId { get; set; }
    }
}
