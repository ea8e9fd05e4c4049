namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    /// <summary>
    /// Only info links (or Auto) are valid, and only where the object offers an info link.
    /// </summary>
    public class InfoOnlyLinkTypeChecker : ILinkTypeChecker
    {
        private readonly LinkDetails _linkDetails;

        public InfoOnlyLinkTypeChecker(LinkDetails linkDetails)
        {
            _linkDetails = linkDetails;
        }

        public bool IsLinkTypeValid()
        {
            return (_linkDetails.LinkType == ItemLinkType.Info || _linkDetails.LinkType == ItemLinkType.Auto) && _linkDetails.IsInfoLinkGenerated;
        }
    }
}
