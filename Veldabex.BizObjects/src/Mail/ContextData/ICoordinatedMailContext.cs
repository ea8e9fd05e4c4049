using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Mail.ContextData
{
    /// <summary>
    /// What a template mail needs from its context besides the placeholders: the sending mandator,
    /// the affected user when not known by id, and the list of notified users for the mail text.
    /// </summary>
    public interface ICoordinatedMailContext
    {
        Guid MandatorId { get; }
        UserBasicDetails AffectedUserDetails { get; set; }
        string NotificationUserList { get; set; }
    }
}
