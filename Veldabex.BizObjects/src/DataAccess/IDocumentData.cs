using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to tblDocuments: stages a temporary version and removes it again when the edit is
    /// rolled back.
    /// </summary>
    public interface IDocumentData
    {
        Result<Core.DTO.Document> CreateTempVersion(Core.DTO.Document document);

        bool RemoveTempVersion(Guid id, int version);

        Veldabex.Web.Model.AdminTool.ContentManagement.DocumentModel GetDocument(string folderName, Guid mandator_id, int user_id);

        Veldabex.Web.Model.AdminTool.ContentManagement.DocumentModel GetDocument(Guid? id, Guid mandator_id, int user_id);

        Veldabex.Web.Model.AdminTool.ContentManagement.DocumentModel GetDocument(Guid? id, string folderName, Guid mandator_id, int current_user_id, int? version = null);
    }
}
