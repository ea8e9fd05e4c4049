using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// The agenda contents linked to one subject, each with the mandator that owns the content.
    /// </summary>
    [Serializable]
    public class TrainingAgendaSubjectContentMapping
    {
        public TrainingAgendaSubjectContentMapping(Guid subjectId, Dictionary<Guid, Guid> contentAndMandatorIds)
        {
            SubjectId = subjectId;
            ContentAndMandatorIds = contentAndMandatorIds ?? new Dictionary<Guid, Guid>();
        }

        public Guid SubjectId { get; private set; }

        /// <summary>
        /// Content id to the id of the content's mandator.
        /// </summary>
        public Dictionary<Guid, Guid> ContentAndMandatorIds { get; private set; }

        /// <summary>
        /// The subject's contents that belong to the mandator.
        /// </summary>
        public List<Guid> AllContentsForMandator(Guid mandatorId)
        {
            return ContentAndMandatorIds.Where(c => c.Value == mandatorId).Select(c => c.Key).ToList();
        }
    }
}
