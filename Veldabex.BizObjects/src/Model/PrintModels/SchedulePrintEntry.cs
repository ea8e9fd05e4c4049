using System;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>
    /// One agenda entry of a training event's schedule print.
    /// </summary>
    [Serializable]
    public class SchedulePrintEntry
    {
        public string Time { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
        public string LearningTarget { get; set; }
        public string MethodAndMedia { get; set; }
        public string Competency { get; set; }
        public string CU { get; set; }
        public string ET { get; set; }
    }
}
