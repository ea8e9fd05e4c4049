using System;

namespace Veldabex.BizObjects.Mail
{
    /// <summary>
    /// A mail template's settings as read by sp_GetMailTemplateDataFromCodekey: for each recipient
    /// source whether and how it receives the mail.
    /// </summary>
    public class MailTemplate
    {
        public Guid Id { get; set; }
        public string CodeKey { get; set; }
        public bool Activated { get; set; }
        public MessageHeader.MessageSensitivityLevel MessageSensitivityHeader { get; set; }

        /// <summary>
        /// Whether the template's recipients are chosen by the recipient sources below; otherwise
        /// the mail goes to the affected user.
        /// </summary>
        public bool SupportsRecipientAssignment { get; set; }
        public bool IsMessageForAffectedUser { get; set; }

        public MailRecipientType CurrentUserReceive { get; set; }
        public MailRecipientType AffectedUserReceive { get; set; }
        public MailRecipientType SpecificUsersReceive { get; set; }
        public int? SpecificUsersGroupId { get; set; }
        public MailRecipientType NotificationMailAddressesReceive { get; set; }
        public string NotificationMailAddresses { get; set; }
        public MailRecipientType RoleReceive { get; set; }
        public int? RoleId { get; set; }
        public MailRecipientType OrganisationRolesReceive { get; set; }
        public MailRecipientType TargetGroupManagersReceive { get; set; }
        public MailRecipientType UsersByItemReceive { get; set; }
        public MailRecipientType UsersBySelfRegistrationLinkReceive { get; set; }
        public MailRecipientType TrainingNotificationAddressesReceive { get; set; }
        public MailRecipientType DocumentNotificationAddressesReceive { get; set; }
        public MailRecipientType TrainersReceive { get; set; }
        public MailRecipientType TrainerBossesReceive { get; set; }
        public MailRecipientType TrainingOrganizerReceive { get; set; }
        public MailRecipientType TrainingLocation { get; set; }
        public MailRecipientType HotelReceive { get; set; }
        public MailRecipientType OrganisationUnitManagersReceive { get; set; }
        public MailRecipientType OrganisationUnitDelegatesReceive { get; set; }
        public MailRecipientType GroupMailboxReceive { get; set; }
    }
}
