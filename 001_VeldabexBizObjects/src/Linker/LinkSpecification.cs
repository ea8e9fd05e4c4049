using System.Collections.Generic;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// Which object a link points to and which kinds of link are wanted, in order of preference.
    /// </summary>
    public class LinkSpecification
    {
        private List<ItemLinkType> _linkTypes = new List<ItemLinkType>();

        public object LinkedObjectId { get; set; }

        public LinkedObjectType LinkedObjectType { get; set; }

        public IReadOnlyList<ItemLinkType> LinkTypes => _linkTypes;

        /// <summary>
        /// The one kind of link wanted.
        /// </summary>
        public ItemLinkType LinkType
        {
            get { return _linkTypes.Count > 0 ? _linkTypes[0] : ItemLinkType.Auto; }
            set { _linkTypes = new List<ItemLinkType> { value }; }
        }
    }
}
