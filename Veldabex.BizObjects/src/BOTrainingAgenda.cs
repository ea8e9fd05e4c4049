using System;
using System.Collections.Generic;
using System.Linq;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Rules over a training event's whole agenda.
    /// </summary>
    public static class BOTrainingAgenda
    {
        /// <summary>
        /// Whether the agenda covers the event: its first and last day take place, and every day
        /// of the event that takes place has at least one entry.
        /// </summary>
        public static bool IsCompleteAgenda(DateTime startDate, DateTime endDate, List<TrainingEventModel.TrainingEventAgendaDay> days)
        {
            int lastOrderId = (endDate.Date - startDate.Date).Days;
            var activeDays = days.Where(day => day.IsActive && day.OrderId >= 0 && day.OrderId <= lastOrderId).ToList();
            return activeDays.Any(day => day.OrderId == 0) && activeDays.Any(day => day.OrderId == lastOrderId)
                && activeDays.All(day => day.Agenda.Count > 0);
        }
    }
}
