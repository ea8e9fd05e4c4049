using System;
using System.Net.Mail;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// The data of the training event that a training action and its mails work with.
    /// </summary>
    [Serializable]
    public class TrainingActionContextData
    {
        public string Title { get; set; }
        public string TitleForLearners { get; set; }
        public string Description { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public DateTime? LatestCancellation { get; set; }
        public int? BufferBefore { get; set; }
        public int? BufferAfter { get; set; }
        public string Location { get; set; }
        public Guid TrainingTitleId { get; set; }
        public Guid? OrganizerId { get; set; }
        public bool IsClosed { get; set; }
        public bool IsCancelled { get; set; }
        public bool IsMicroTraining { get; set; }
        public bool IsMsTeams { get; set; }
        public bool IsHybrid { get; set; }
        public bool IsVirtual { get; set; }
        /// <summary>The join link of the online meeting (MS Teams).</summary>
        public string ExternalLink { get; set; }
        public string ExternalLinkLabel { get; set; }
        /// <summary>The booking (activity) and group of the virtual classroom.</summary>
        public int? ActivityId { get; set; }
        public int? GroupId { get; set; }
        public int MaxWaitList { get; set; }
        public int TrainingFreeWaitlistSeats { get; set; }
        public bool IsWaitingListAutomaticallyAdvanced { get; set; }

        /// <summary>
        /// The sender address of the calendar mails: the organizer unit's, else the mandator's default.
        /// </summary>
        public MailAddress GetOrganizerICSMail(Mandator mandator)
        {
            return BOOrganisationUnits.GetOUSignatureAndSenderMailAddress(mandator.Id, OrganizerId,
                mandator.MailDefaultOrganizerAddressICS, mandator.MailDefaultOrganizerICSFriendlyName).OUMailAddress;
        }
    }
}
