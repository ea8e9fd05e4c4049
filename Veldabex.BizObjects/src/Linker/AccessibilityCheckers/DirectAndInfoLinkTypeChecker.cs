namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    /// <summary>
    /// Info links are valid where the object offers an info link, direct and execute links where
    /// it offers a link of its own; Auto takes either.
    /// </summary>
    public class DirectAndInfoLinkTypeChecker : ILinkTypeChecker
    {
        private readonly LinkDetails _linkDetails;

        public DirectAndInfoLinkTypeChecker(LinkDetails linkDetails)
        {
            _linkDetails = linkDetails;
        }

        public bool IsLinkTypeValid()
        {
            switch (_linkDetails.LinkType)
            {
                case ItemLinkType.Info:
                    return _linkDetails.IsInfoLinkGenerated;
                case ItemLinkType.Auto:
                    return _linkDetails.IsInfoLinkGenerated || _linkDetails.IsLinkGenerated;
                default:
                    return _linkDetails.IsLinkGenerated;
            }
        }
    }
}
