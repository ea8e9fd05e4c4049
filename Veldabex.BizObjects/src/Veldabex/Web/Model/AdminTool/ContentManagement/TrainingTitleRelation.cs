using System;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// An object related to a training title (a subject of its agenda), by id and title.
    /// </summary>
    [Serializable]
    public class TrainingTitleRelation
    {
        public TrainingTitleRelation(Guid relatedId, string relatedTitle, bool isDeleted)
        {
            RelatedId = relatedId;
            RelatedTitle = relatedTitle;
            IsDeleted = isDeleted;
        }

        public Guid RelatedId { get; private set; }

        public string RelatedTitle { get; private set; }

        public bool IsDeleted { get; private set; }
    }
}
