/*
 * Builds an education-time tile entry from one dynamically typed data row by resolving its image
 * URL, item type and info link, using urlRoot, appUser, requestUrl and resourceString from the
 * enclosing factory.
 */
using System;
using Veldabex.Core;
using Veldabex.DataAccess;
using Veldabex.BizObjects.DataAccess;
using System.Data.SqlClient;
using Veldabex.Web.ViewModel;
using Veldabex.Core.Enums;
using Veldabex.Web.ViewModel.ListEntries;
using Veldabex.BizObjects.Linker;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        private sealed partial class EducationTimeTileEntryFactory
        {
            internal EducationTimeTileEntry CreateEntry(dynamic x)
            {
                Guid id = x.id;
                // Rows without an image file get a null image URL instead of a file URL.
                string imageUrl = x.image_file_id != null
                    ? BOFiles.GetFileURL(urlRoot, x.image_file_id.ToString(), true)
                    : null;
                // A missing type id falls back to ItemType.Unknown; otherwise the id is turned
                // into a string, parsed to int and cast.
                ItemType itemType = x.itemType_id != null
                    ? (ItemType)CommonHelper.GetInt(x.itemType_id.ToString())
                    : ItemType.Unknown;
                // Education time is given 0 as its fallback, while training count and availability
                // date stay nullable.
                int educationTime = CommonHelper.GetInt(x.educationTime, 0);
                int? trainingCount = CommonHelper.GetInt(x.trainingCount);
                DateTime? availableFrom = CommonHelper.GetDate(x.availableFrom);

                LinkSpecification linkSpecification = new LinkSpecification();
                linkSpecification.LinkedObjectId = id;
                // The numeric item type is cast straight across, so both enums must share the same
                // values.
                linkSpecification.LinkedObjectType = (LinkedObjectType)itemType;
                linkSpecification.LinkType = ItemLinkType.Info;
                ILinkGenerator linkGenerator = LinkerFactory.CreateGenerator(linkSpecification, appUser.Mandator, appUser, requestUrl, urlRoot, false, null);

                return new EducationTimeTileEntry(
                    resourceString,
                    id,
                    itemType,
                    imageUrl,
                    x.titleForLearner.ToString(),
                    x.description,
                    linkGenerator.GenerateLink(),
                    educationTime,
                    availableFrom,
                    trainingCount);
            }
        }
    }
}
