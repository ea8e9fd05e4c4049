using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// A notification of a qualification: when (a date, a yearly date or weeks before the period
    /// ends, by NotificationType) which mail template goes out.
    /// </summary>
    public class QualificationNotification
    {
        public Guid Id { get; set; }

        public Guid QualificationId { get; set; }

        public Guid MailTemplateId { get; set; }

        public string MailTemplateCodeKey { get; set; }

        public bool IsVariantTemplate { get; set; }

        public string LastModifiedBy { get; set; }

        public int LastModifiedByUserId { get; set; }

        public DateTime? LastModifiedDate { get; set; }

        public int NotificationType { get; set; }

        public DateTime? NotificationDate { get; set; }

        public DateTime? NotificationReccuringDate { get; set; }

        public int? NotificationWeeks { get; set; }
    }
}
