/*
 * Event arguments that carry the link type for which a link was generated; the type is fixed at
 * construction.
 */
using Veldabex.Core;
using System;

namespace Veldabex.BizObjects.Linker
{
    public class LinkGeneratedEvent : EventArgs
    {
        public ItemLinkType LinkType { get; private set; }

        public LinkGeneratedEvent(ItemLinkType linkType)
        {
            LinkType = linkType;
        }
    }
}
