namespace Veldabex.BizObjects.Linker
{
    /// <summary>
    /// A link request resolved for a user (BOLinks.TryGetLinkDetailsByTag): whether the object is
    /// accessible to the user and which links it offers.
    /// </summary>
    public class LinkDetails : LinkSpecification
    {
        public bool IsAccessible { get; set; }

        public bool IsLinkGenerated { get; set; }

        public bool IsInfoLinkGenerated { get; set; }

        /// <summary>A catalogue item that is not assigned to the user.</summary>
        public bool IsEduCatalogItemAndUnassigned { get; set; }
    }
}
