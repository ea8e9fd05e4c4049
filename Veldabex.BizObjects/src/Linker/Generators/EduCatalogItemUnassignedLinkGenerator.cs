/*
 * Builds the info link for an education catalog item that is not assigned to the user;
 * LinkerFactory picks this generator whenever its unassigned flag is set, whatever the object
 * type. The URL targets default.aspx in the EduOffers room. It carries a subroom chosen per linked
 * object type, the item id, and the item type when that converts to a known ItemType. Modules also
 * get the module id and ShowItems=1, and the menu entry of the EduOffers room is added when the
 * mandator has one.
 */
using Veldabex.BizObjects.LearnerDesktop.Navigation;
using WELRODOR.Utils;
using Veldabex.Core.Enums;
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Linker.Generators
{
    public class EduCatalogItemUnassignedLinkGenerator : BaseLinkGenerator
    {
        private readonly IReadOnlyList<ItemLinkType> _linkTypes;
        private readonly Mandator _mandator;
        private readonly Uri _requestUri;
        private readonly string _applicationPath;
        private readonly Guid _itemId;
        private readonly LinkedObjectType _itemType;
        
        /// <summary>
        /// This constructor calls the base constructor without the specification. The mandator,
        /// request URI and specification must be non-null, and the object GUID must be non-empty.
        /// </summary>
        public EduCatalogItemUnassignedLinkGenerator(LinkSpecification linkSpecification, Mandator mandator, Uri requestUri, string applicationPath)
        {
            if (linkSpecification == null)
            {
                throw new ArgumentNullException(nameof(linkSpecification));
            }
            if (mandator == null)
            {
                throw new ArgumentNullException(nameof(mandator));
            }

            if (requestUri == null)
            {
                throw new ArgumentNullException(nameof(requestUri));
            }

            _itemId = linkSpecification.LinkedObjectId.GetGuid();
            if (_itemId == Guid.Empty)
            {
                throw new ArgumentOutOfRangeException(nameof(linkSpecification), "Expected object ID to be a GUID");
            }

            _linkTypes = linkSpecification.LinkTypes;
            _itemType = linkSpecification.LinkedObjectType;
            _mandator = mandator;
            _requestUri = requestUri;
            _applicationPath = applicationPath;
        }

        public override string GenerateLink()
        {
            // Only Info and Direct are served; the first of them in the list wins, and both give
            // the same link. A list without either, or an empty one, ends in
            // NotImplementedException.
            foreach (ItemLinkType linkType in _linkTypes)
            {
                if (linkType == ItemLinkType.Info || linkType == ItemLinkType.Direct)
                {
                    var url = "~/default.aspx"
                        .AddQueryParam(UrlParams.Room, "EduOffers")
                        .AddQueryParam(UrlParams.SubRoom, GetSubRoomParam(_itemType))
                        .AddQueryParam(UrlParams.Item, _itemId);

                    // Example: a module with view mode 2 yields SubRoom=ModuleInfoLearningPath,
                    // Item and Module both set to the module id, ItemType as the integer of
                    // ItemType.Module, and ShowItems=1.
                    var itemTypeFromLinkedType = LinkedObjectTypeConverter.GetItemType(_itemType);
                    // Types with no ItemType counterpart get no ItemType parameter. Module and
                    // ShowItems are added only when the converter returns Module.
                    if(itemTypeFromLinkedType != ItemType.Unknown)
                    {
                        url = url.AddQueryParam(UrlParams.ItemType, (int)itemTypeFromLinkedType);
                    }
                    if (itemTypeFromLinkedType == ItemType.Module)
                    {
                        url = url.AddQueryParam(UrlParams.Module, _itemId).AddQueryParam(UrlParams.ShowItems, "1");
                    }

                    // If the EduOffers room has no menu entry, the Menu parameter is left out.
                    var menuItem = _mandator.MenuManager.GetMenuEntryByRoomCodeKey("EduOffers");
                    if (menuItem != null)
                    {
                        url = url.AddQueryParam(UrlParams.Menu, menuItem.Id);
                    }

                    return InfoLinkHelper.GetLink(_mandator, url, _requestUri, _applicationPath);
                }
            }

            throw new NotImplementedException($"None of the requested ItemLinkTypes '{string.Join(", ", _linkTypes)}' are supported.");
        }

        /// <summary>
        /// Maps the linked object type to the subroom name of its info page. Any type not listed,
        /// for instance TopicArea or Appointment, returns an empty string.
        /// </summary>
        private string GetSubRoomParam(LinkedObjectType itemType)
        {
            string subRoom = string.Empty;
            switch (itemType)
            {
                case LinkedObjectType.Test:
                {
                    subRoom = "TestInfo";
                    break;
                }
                case LinkedObjectType.LearningProgram:
                {
                    subRoom = "LearningProgramInfo";
                    break;
                }
                case LinkedObjectType.Module:
                {
                    // For modules, the subroom comes from the stored view mode of _itemId rather
                    // than from the parameter: 0 gives list, 1 gives grouping, 2 gives learning
                    // path. A failed lookup or any other value leaves the subroom empty.
                    var result = BOModules.GetViewMode(_itemId);
                    if (result.Success)
                    {
                        if (result.Value == 0)
                        {
                            subRoom = "ModuleInfoList";
                        }
                        if (result.Value == 1)
                        {
                            subRoom = "ModuleInfoGrouping";
                        }
                        if (result.Value == 2)
                        {
                            subRoom = "ModuleInfoLearningPath";
                        }
                    }
                    break;
                }
                case LinkedObjectType.EduOffer:
                {
                    subRoom = "EduOfferInfo";
                    break;
                }
                case LinkedObjectType.TrainingTitle:
                {
                    subRoom = "TrainingTitleInfo";
                    break;
                }
                case LinkedObjectType.DataExchangeArea:
                {
                    subRoom = "DataExchangeInfo";
                    break;
                }
                case LinkedObjectType.Document:
                {
                    subRoom = "DocumentInfo";
                    break;
                }
                case LinkedObjectType.Forum:
                {
                    subRoom = "ForumInfo";
                    break;
                }
                case LinkedObjectType.Link:
                {
                    subRoom = "LinkInfo";
                    break;
                }
                case LinkedObjectType.Poll:
                {
                    subRoom = "PollInfo";
                    break;
                }
                case LinkedObjectType.Training:
                {
                    subRoom = "TrainingInfo";
                    break;
                }
                case LinkedObjectType.Video:
                {
                    subRoom = "VideoInfo";
                    break;
                }
            }
            return subRoom;
        }
    }
}
