using System;
using Veldabex.Core.Enums;
using Veldabex.Web.ViewModel.ListEntries;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Builds list tiles from the rows that the tile procedures return.
    /// </summary>
    public static class ItemTileFactory
    {
        /// <summary>
        /// A favourite tile from a row of sp_GetLearnerFavoriteItems (item_id, version, typ, title,
        /// description, status). A urlRoot without scheme ("//host/app/") gets the request's scheme.
        /// </summary>
        public static FavoriteItemTileEntry CreateFavoriteTile(dynamic item, Func<string, string> resourceString, string urlRoot, string scheme)
        {
            if (urlRoot != null && urlRoot.StartsWith("//") && !string.IsNullOrEmpty(scheme))
            {
                urlRoot = scheme + ":" + urlRoot;
            }
            Guid itemId = CommonHelper.GetGuid((object)item.item_id);
            int itemVersion = CommonHelper.GetInt((object)item.version, 0);
            ItemType type = (ItemType)CommonHelper.GetInt((object)item.typ, (int)ItemType.Unknown);

            return new FavoriteItemTileEntry
            {
                ItemId = itemId,
                ItemVersion = itemVersion,
                ItemType = type,
                ItemTypeTitle = resourceString("type" + type.ToString().Trim()),
                Title = (string)item.title,
                Description = (string)item.description,
                Status = (ProgressState)CommonHelper.GetInt((object)item.status, (int)ProgressState.None),
                DetailsUrl = CommonHelper.GetFullAppUrl("/LearningObject/Details", new { Id = itemId, Version = itemVersion }, urlRoot),
                LObjectViewUrl = CommonHelper.GetFullAppUrl("/LearningObject/View", new { Id = itemId, Version = itemVersion }, urlRoot),
            };
        }
    }
}
