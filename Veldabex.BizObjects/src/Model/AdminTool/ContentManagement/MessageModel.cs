using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A news item or announcement as edited: its texts by language id, and the resources that
    /// hold them once it is stored.
    /// </summary>
    public class MessageModel
    {
        public Guid? Id { get; set; }
        public BOMessages.MessageTypeId MessageType { get; set; }
        public BODependencies.DependencyTypeId DependencyType { get; set; }
        public Guid? LocalizedTitleId { get; set; }
        public Dictionary<int, string> LocalizedTitles { get; set; } = new Dictionary<int, string>();
        public Guid? LocalizedHeadlineId { get; set; }
        public Dictionary<int, string> LocalizedHeadlines { get; set; } = new Dictionary<int, string>();
        public Guid? LocalizedBodyId { get; set; }
        public Dictionary<int, string> LocalizedBodies { get; set; } = new Dictionary<int, string>();
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public List<int> AssignedTargetGroups { get; set; } = new List<int>();
        public Guid? ImageFileId { get; set; }
    }
}
