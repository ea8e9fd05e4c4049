/*
 * A plain mutable record that ties an item id to a link type and to two flags recording whether an
 * info link and a link were generated.
 */
using System;

namespace Veldabex.BizObjects.Linker
{
    public class LinkItem
    {
        public ItemLinkType LinkType;
        public bool IsInfoLinkGenerated;
        public bool IsLinkGenerated;

        public Guid ItemId;

        public LinkItem(Guid itemId, ItemLinkType linkType, bool isInfoLinkGenerated, bool isLinkGenerated)
        {
            ItemId = itemId;
            LinkType = linkType;
            IsInfoLinkGenerated = isInfoLinkGenerated;
            IsLinkGenerated = isLinkGenerated;
        }

        /// <summary>
        /// This constructor leaves LinkType at its default value and both flags false.
        /// </summary>
        public LinkItem(Guid itemId)
        {
            ItemId = itemId;
        }
    }
}
