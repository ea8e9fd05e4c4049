using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// A rating category of an item with the average and number of the ratings learners gave in it.
    /// </summary>
    public class ItemRatingCategoryOverview
    {
        public Guid RatingCategoryId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool IsCommentPossible { get; set; }

        public bool IsExcluded { get; set; }

        public decimal? AverageRating { get; set; }

        public int NumberOfRatings { get; set; }
    }
}
