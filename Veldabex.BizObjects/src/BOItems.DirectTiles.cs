/*
 * Projects the rows that List returns for a search spec into DirectAssignedTileEntry view models,
 * resolving each row's image URL, item type, dates and info link. Select is lazy, so this
 * conversion and link generation run per row on every enumeration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Veldabex.BizObjects.DataAccess;
using System.Data.SqlClient;
using System.Data;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using Veldabex.Web.ViewModel;
using Veldabex.BizObjects.Users;
using Veldabex.DataAccess;
using System.Web.Hosting;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// The function delegate passes unchanged into every entry, and appUser supplies both the
        /// mandator and the user for link generation.
        /// </summary>
        public IEnumerable<object> ListDirectUserAssignedTiles(EntitySpec findSpec, AppUserInfo appUser, string requestUrl, string urlRoot, Func<string, string> function) {
            return List(findSpec).Select(x => {
                Guid id = x.id;
                // A missing image file or item type falls back to null or ItemType.Unknown; absent
                // dates stay null.
                string imageUrl = (x.image_file_id != null) ? BOFiles.GetFileURL(urlRoot, x.image_file_id.ToString(), true) : null;
                ItemType itemType = (x.itemType_id != null) ? (ItemType)CommonHelper.GetInt(x.itemType_id.ToString()) : ItemType.Unknown;
                DateTime? startDate = (x.startDate != null) ? CommonHelper.GetDate(x.startDate.ToString()) : null;
                DateTime? endDate = (x.endDate != null) ? CommonHelper.GetDate(x.endDate.ToString()) : null;
                // The item type's value is cast directly to LinkedObjectType, and requestUrl must
                // be an absolute URI or the Uri constructor throws.
                Veldabex.BizObjects.Linker.ILinkGenerator linkGenerator = Veldabex.BizObjects.Linker.LinkerFactory.CreateGenerator(new Veldabex.BizObjects.Linker.LinkSpecification { LinkedObjectId = id, LinkedObjectType = (LinkedObjectType)itemType, LinkType = Linker.ItemLinkType.Info }, appUser.Mandator, appUser, new Uri(requestUrl), urlRoot);
                return new Veldabex.Web.ViewModel.ListEntries.DirectAssignedTileEntry(
                    id,
                    itemType,
                    imageUrl,
                    x.titleForLearner,
                    x.info,
                    linkGenerator.GenerateLink(),
                    startDate,
                    endDate,
                    function
                    );
            });
        }
    }
}
