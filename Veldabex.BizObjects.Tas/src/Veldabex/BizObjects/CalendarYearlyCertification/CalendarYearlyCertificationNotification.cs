using System;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.CalendarYearlyCertification
{
    /// <summary>
    /// A user's calendar-yearly certification on an item that a manager is told about.
    /// </summary>
    public class CalendarYearlyCertificationNotification
    {
        public Guid ItemId { get; set; }
        public string ItemTitle { get; set; }
        public UserBasicDetails User { get; set; }
        public ProgressState ProgressStatus { get; set; }
    }
}
