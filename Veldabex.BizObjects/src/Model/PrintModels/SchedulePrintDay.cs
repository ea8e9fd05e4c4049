using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>
    /// One day of a training event's schedule print with its entries and totals.
    /// </summary>
    [Serializable]
    public class SchedulePrintDay
    {
        public string DayNumber { get; set; }
        public string DaySummaryET { get; set; }
        public string DayEndTime { get; set; }
        public List<SchedulePrintEntry> AgendaEntries { get; set; } = new List<SchedulePrintEntry>();
    }
}
