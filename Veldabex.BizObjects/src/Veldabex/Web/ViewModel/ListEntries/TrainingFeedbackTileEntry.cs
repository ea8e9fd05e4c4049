using System;

namespace Veldabex.Web.ViewModel.ListEntries
{
    /// <summary>
    /// One tile of a learner's open training feedbacks: the training (event) whose feedbacks are
    /// due, how many are needed and submitted, and until when.
    /// </summary>
    public class TrainingFeedbackTileEntry
    {
        public Guid Id { get; set; }

        public Guid TrainingTitleId { get; set; }

        public string TrainingTitleName { get; set; }

        public string ProgressDescription { get; set; }

        public string TrainingTitle { get; set; }

        public Guid? TrainingEventId { get; set; }

        public string TrainingEventTitle { get; set; }

        public int? TrainingEventLevel { get; set; }

        public int NeededFeedbacks { get; set; }

        public int SubmittedFeedbacks { get; set; }

        public string ExpirationText { get; set; }

        public DateTime? MinDate { get; set; }

        public DateTime? MaxDate { get; set; }

        public string TrainingUrl { get; set; }

        public string DateAndLocation { get; set; }
    }
}
