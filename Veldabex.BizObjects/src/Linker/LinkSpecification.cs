using System.Collections.Generic;
using System.Linq;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// What a link is asked for: the object (id and type) and the link types wanted, in order of
    /// preference; a generator builds the first of them it supports.
    /// </summary>
    public class LinkSpecification
    {
        public LinkSpecification(params ItemLinkType[] linkTypes)
        {
            LinkTypes = linkTypes;
        }

        /// <summary>The object's id, as a Guid or its text.</summary>
        public object LinkedObjectId { get; set; }

        public LinkedObjectType LinkedObjectType { get; set; }

        public IReadOnlyList<ItemLinkType> LinkTypes { get; set; }

        /// <summary>
        /// The first wanted link type (Auto when none is given); setting it asks for that type
        /// alone.
        /// </summary>
        public ItemLinkType LinkType
        {
            get { return LinkTypes.FirstOrDefault(); }
            set { LinkTypes = new[] { value }; }
        }

        /// <summary>The object is read without the user's permission check.</summary>
        public bool ShouldExcludePermissionChecks { get; set; }

        /// <summary>The link is opened from the education catalogue (room EduOffers).</summary>
        public bool IsEduCatalogRoom { get; set; }
    }
}
