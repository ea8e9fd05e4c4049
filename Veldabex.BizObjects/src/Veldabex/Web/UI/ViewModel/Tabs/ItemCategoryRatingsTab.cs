using System.Collections.Generic;
using Veldabex.Web.UI.ViewModel.ListEntries;

namespace Veldabex.Web.UI.ViewModel.Tabs
{
    /// <summary>
    /// The learner's own ratings of an item, one a rating category.
    /// </summary>
    public class ItemCategoryRatingsTab
    {
        public class Properties
        {
            public List<ItemCategoryRating> ItemCategoryRatings { get; set; } = new List<ItemCategoryRating>();
        }
    }
}
