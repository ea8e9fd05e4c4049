using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>
    /// Print model of a training event's schedule: its header and one entry per active agenda day.
    /// </summary>
    [Serializable]
    public class SchedulePrintModel
    {
        public string Title { get; set; }
        public string Tag { get; set; }
        public string Date { get; set; }
        public string TrainingLocationTitle { get; set; }
        public string TrainersNames { get; set; }
        public List<SchedulePrintDay> ScheduleDays { get; set; } = new List<SchedulePrintDay>();
    }
}
