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
    }
}
