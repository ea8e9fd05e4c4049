using System.Collections.Generic;
using Veldabex.Core.DTO;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The rating categories of an item with the ratings all learners gave in them.
    /// </summary>
    public class ItemRatingCategoriesTab
    {
        public class Properties
        {
            public List<ItemRatingCategoryOverview> ItemRatingCategoryOverviews { get; set; } = new List<ItemRatingCategoryOverview>();
        }
    }
}
