/*
 * Carries a training event's description as strings, plus two lists that both use the nested
 * AgendaDay type. Each AgendaDay holds a time text and its AgendaItem rows. The same day type
 * serves both lists, so a day in DayTimes can hold just its time and no items.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>
    /// Print model of a training event's activity description.
    /// </summary>
    [Serializable]
    public class TrainingEventPrintModel
    {
        [Serializable]
        public class AgendaDay
        {
            public string TrainingTime { get; set; }
            /// <summary>
            /// Set to an empty list, so a day made without items can be iterated at once.
            /// </summary>
            public List<AgendaItem> AgendaItems { get; set; } = new List<AgendaItem>();
        }

        [Serializable]
        public class AgendaItem
        {
            /// <summary>
            /// Each item stores its own Day text besides belonging to an AgendaDay, so a row can
            /// show its day without looking at the day that holds it.
            /// </summary>
            public string Day { get; set; }
            public string Topic { get; set; }
            public string Content { get; set; }
            public string Target { get; set; }
        }

        public string Title { get; set; }
        public string Tag { get; set; }
        public string Date { get; set; }
        public string TrainingLocationTitle { get; set; }
        public string TrainersNames { get; set; }
        public string Participants { get; set; }
        public string LearningType { get; set; }
        public string LearningContent { get; set; }
        public string EducationTime { get; set; }
        public string CourseUnits { get; set; }
        public string ContactPerson { get; set; }
        public string HintsForParticipants { get; set; }
        public string ProtocolCreator { get; set; }
        /// <summary>Every day of the event, with its times.</summary>
        public List<AgendaDay> DayTimes { get; set; } = new List<AgendaDay>();
        /// <summary>The days that take place, with their agenda.</summary>
        public List<AgendaDay> AgendaDays { get; set; } = new List<AgendaDay>();
    }
}
