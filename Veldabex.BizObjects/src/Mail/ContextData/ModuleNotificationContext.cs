/*
 * Holds the data of a module notification mail: the learners' title, start and end dates as
 * already formatted strings, the item and mandator ids and the affected user, whose basic details
 * are derived once at construction.
 */
using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    public class ModuleNotificationContext : IModuleNotificationContext
    {
        public ModuleNotificationContext(string titleForLearners, string startDate, string endDate, Guid itemId, AffectedUser affectedUser, Guid mandatorId)
        {
            TitleForLearners = titleForLearners;
            StartDate = startDate;
            EndDate = endDate;
            ItemId = itemId;
            AffectedUser = affectedUser;
            MandatorId = mandatorId;
            // A null affectedUser leaves AffectedUserDetails null rather than throwing; the
            // property is settable, so a later assignment no longer follows AffectedUser.
            AffectedUserDetails = affectedUser?.ToUserBasicDetails();
        }

        public string TitleForLearners { get; }
        public string StartDate { get; }
        public string EndDate { get; }
        public Guid ItemId { get; }
        public AffectedUser AffectedUser { get; }
        public Guid MandatorId { get; }
        public UserBasicDetails AffectedUserDetails { get; set; }
        public string NotificationUserList { get; set; }
    }
}
