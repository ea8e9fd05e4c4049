/*
 * Puts an item's rating category overviews, in the given language, into the rating categories tab.
 */
namespace Veldabex.BizObjects.ViewModelManager
{
    using System;
    using Veldabex.BizObjects;
    using Veldabex.Web.UI.ViewModel.Tabs;

    public static class LoadItemRatingCategoriesProperties
    {
        public static void Load(Guid id, int languageId, ItemRatingCategoriesTab.Properties props, bool isMultiMandator = false)
        {
            // The third argument is always false here. After a failed result,
            // ItemRatingCategoryOverviews keeps its previous value.
            var itemRatingCategoriesResult = new BORating().GetItemRatingCategories(id, languageId, false, isMultiMandator);
            if (itemRatingCategoriesResult.Success)
            {
                props.ItemRatingCategoryOverviews = itemRatingCategoriesResult.Value;
            }
        }
    }
}
