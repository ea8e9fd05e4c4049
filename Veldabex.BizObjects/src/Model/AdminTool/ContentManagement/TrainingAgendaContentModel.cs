using System;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A content that training agenda entries can be given.
    /// </summary>
    [Serializable]
    public class TrainingAgendaContentModel
    {
        public Guid? Id { get; set; }
        public string Title { get; set; }
    }
}
