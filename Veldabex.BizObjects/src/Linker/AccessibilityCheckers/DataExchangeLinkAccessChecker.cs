/*
 * Decides whether a link to a data exchange area may be shown to a user: the area must not be
 * blocked for that user, and the injected link type checker must accept the requested link type.
 */
using Veldabex.BizObjects.Linker.AccessibilityCheckers;
using System;

namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    public class DataExchangeLinkAccessChecker : ILinkAccessChecker
    {
        private readonly Guid _dataExchangeId;
        private readonly int _userId;
        private readonly ILinkTypeChecker _linkTypeChecker;

        public DataExchangeLinkAccessChecker(Guid dataExchangeId, int userId, ILinkTypeChecker linkTypeChecker)
        {
            _dataExchangeId = dataExchangeId;
            _userId = userId;
            _linkTypeChecker = linkTypeChecker;
        }

        public  bool IsLinkAccessible()
        {
            // Because && short-circuits, the type checker is not consulted once the area is found
            // blocked.
            return IsVisibleForUser() && _linkTypeChecker.IsLinkTypeValid();
        }

        private bool IsVisibleForUser()
        {
            return !BODataExchangeAreas.IsBlockedForUser(_userId, _dataExchangeId);
        }
    }
}
