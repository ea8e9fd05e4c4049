/*
 * Carries a notification about a training title. The constructor fixes the mandator, the title id,
 * the title, and the creating user's logon and id as read-only values.
 */
using System;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// A notification about a training title, caused by the user who created it.
    /// </summary>
    public class TrainingTitleContext : ITrainingTitleContext
    {
        public TrainingTitleContext(Guid mandatorId, Guid trainingTitleId, string title, string creatorLogon, int creatorUserId)
        {
            MandatorId = mandatorId;
            TrainingTitleId = trainingTitleId;
            Title = title;
            CreatorLogon = creatorLogon;
            CreatorUserId = creatorUserId;
        }

        public Guid MandatorId { get; }
        public Guid TrainingTitleId { get; }
        public string Title { get; }
        public string CreatorLogon { get; }
        public int CreatorUserId { get; }
        /// <summary>
        /// AffectedUserDetails and NotificationUserList are the only settable members, and they
        /// stay null until a caller assigns them.
        /// </summary>
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
