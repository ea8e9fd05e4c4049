namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    /// <summary>
    /// Every link type but Info is valid, where the object offers a link of its own.
    /// </summary>
    public class DirectOnlyLinkTypeChecker : ILinkTypeChecker
    {
        private readonly LinkDetails _linkDetails;

        public DirectOnlyLinkTypeChecker(LinkDetails linkDetails)
        {
            _linkDetails = linkDetails;
        }

        public bool IsLinkTypeValid()
        {
            return _linkDetails.LinkType != ItemLinkType.Info && _linkDetails.IsLinkGenerated;
        }
    }
}
