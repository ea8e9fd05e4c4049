using System;

namespace Veldabex.Core.DTO
{
    /// <summary>
    /// A news item or announcement as stored: its texts are resources, named by their ids.
    /// </summary>
    public class Message
    {
        public Guid Id { get; set; }
        public int MessageType { get; set; }
        public int DependencyType { get; set; }
        public Guid? LocalizedTitleId { get; set; }
        public Guid? LocalizedHeadlineId { get; set; }
        public Guid? LocalizedBodyId { get; set; }
        public DateTime? ValidFrom { get; set; }
        public DateTime? ValidTo { get; set; }
        public Guid? ImageFileId { get; set; }
    }
}
