using System;

namespace Veldabex.Web.UI.ViewModel.ListEntries
{
    /// <summary>
    /// A learner's rating of an item in one rating category; Rating is null where the learner gave none.
    /// </summary>
    public class ItemCategoryRating
    {
        public Guid RatingCategoryId { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public bool IsCommentPossible { get; set; }

        public int? Rating { get; set; }

        public string Comment { get; set; }
    }
}
