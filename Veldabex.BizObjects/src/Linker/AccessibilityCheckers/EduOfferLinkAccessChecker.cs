/*
 * Decides whether a link to an education offer may be shown. A catalog-item flag grants access
 * outright; otherwise the offer must not be blocked for the user, and the link type checker must
 * accept the link.
 */
using System;

namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    public class EduOfferLinkAccessChecker : ILinkAccessChecker
    {
        private readonly Guid _eduOfferId;
        private readonly int _userId;
        private readonly ILinkTypeChecker _linkChecker;
        private readonly bool _isCatalogItemOfUser;

        public EduOfferLinkAccessChecker(Guid eduOfferId, int userId, ILinkTypeChecker linkChecker, bool isCatalogItemOfUser = false)
        {
            _eduOfferId = eduOfferId;
            _userId = userId;
            _linkChecker = linkChecker;
            _isCatalogItemOfUser = isCatalogItemOfUser;
        }

        public  bool IsLinkAccessible()
        {
            // When this flag is set, neither the block lookup nor the type checker runs.
            // LinkerFactory fills the flag from IsEduCatalogItemAndUnassigned.
            if (_isCatalogItemOfUser)
            {
                return true;
            }
            return IsVisibleForUser() && _linkChecker.IsLinkTypeValid();
        }

        private bool IsVisibleForUser()
        {
            return !BOEduOffer.Instance.IsEduOfferBlockedForUser(_eduOfferId, _userId);
        }
    }
}
