/*
 * Puts a user's per-category ratings of an item, in the given language, into the ratings tab.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using Veldabex.BizObjects.Ratings;
    using Veldabex.Web.UI.ViewModel.ListEntries;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadItemCategoryRatingsProperties
    {
        public static void Load(Guid id, int userId, int languageId, ItemCategoryRatingsTab.Properties props, Guid? mandatorId = null)
        {
            var result = new UserRatings(userId).GetUserItemCategoriesRating(id, languageId, mandatorId);
            // After a failed result, ItemCategoryRatings keeps its previous value. mandatorId is
            // passed straight through and defaults to null.
            if (result.Success)
            {
                props.ItemCategoryRatings = result.Value;
            }
        }
    }
}
