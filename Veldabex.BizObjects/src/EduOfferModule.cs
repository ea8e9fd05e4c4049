using System;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A module's place in a curriculum (education offer).
    /// </summary>
    public class EduOfferModule
    {
        public Guid EduOfferId { get; set; }

        public Guid ModuleId { get; set; }

        public int SortOrder { get; set; }

        public bool IsPrecondition { get; set; }

        public bool DependsOnPreconditions { get; set; }
    }
}
