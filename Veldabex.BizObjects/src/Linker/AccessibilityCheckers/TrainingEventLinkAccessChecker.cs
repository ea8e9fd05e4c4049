/*
 * Decides whether a link to a training event may be shown: it needs both a valid link type and an
 * event that is not blocked for the user.
 */
using Veldabex.Core.Enums;
using System;

namespace Veldabex.BizObjects.Linker.AccessibilityCheckers
{
    public class TrainingEventLinkAccessChecker : ILinkAccessChecker
    {
        private readonly Guid _trainingEventId;
        private readonly int _userId;
        private readonly ILinkTypeChecker _linkChecker;

        public TrainingEventLinkAccessChecker(Guid trainingEventId, int userId, ILinkTypeChecker linkChecker)
        {
            _trainingEventId = trainingEventId;
            _userId = userId;
            _linkChecker = linkChecker;
        }

        public  bool IsLinkAccessible()
        {
            // The type check runs first, so the block lookup through BOItems only happens for an
            // accepted link type.
            return _linkChecker.IsLinkTypeValid() && IsVisibleForUser();
        }

        private bool IsVisibleForUser()
        {
            return !BOItems.IsItemBlocked(_trainingEventId, ItemType.Training, _userId);
        }
    }
}
