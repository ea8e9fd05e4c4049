using System;

namespace Veldabex.BizObjects.TrainingActions
{
    /// <summary>
    /// The data of the training event that a training action and its mails work with.
    /// </summary>
    [Serializable]
    public class TrainingActionContextData
    {
        public string Title { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? BufferBefore { get; set; }
        public int? BufferAfter { get; set; }
        public string Location { get; set; }
        public Guid TrainingTitleId { get; set; }
        public Guid? OrganizerId { get; set; }
        public string ExternalLink { get; set; }
        public string ExternalLinkLabel { get; set; }
        public bool IsWaitingListAutomaticallyAdvanced { get; set; }
    }
}
