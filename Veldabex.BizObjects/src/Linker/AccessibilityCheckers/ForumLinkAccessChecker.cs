/*
 * Grants a forum link exactly when the forum is not blocked for the user. No link type check takes
 * part, so every requested link type passes alike.
 */
using System;

namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    public class ForumLinkAccessChecker : ILinkAccessChecker
    {
        private readonly Guid _forumId;
        private readonly int _userId;

        public ForumLinkAccessChecker(Guid forumId, int userId)
        {
            _forumId = forumId;
            _userId = userId;
        }

        public  bool IsLinkAccessible()
        {
            return !BOForums.IsBlockedForUser(_userId, _forumId);
        }
    }
}
