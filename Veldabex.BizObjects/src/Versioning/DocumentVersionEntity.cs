/*
 * Decides whether a document's own data changed and, if so, writes a temporary version row for it
 * through the document data layer. Both models are mapped to document DTOs with the same mandator
 * id and compared with the document data comparer, and a missing original counts as a change. Each
 * temporary version written is paired with a rollback step on the shared commit manager, so a
 * later failure in the same save can remove it.
 */
using Veldabex.Web.Model.AdminTool.ContentManagement;
using Veldabex.BizObjects.Comparers;
using Veldabex.Core.DTO;
using Veldabex.Core;
using System;

using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Mapper.DTO;

namespace Veldabex.BizObjects.Versioning
{
    public class DocumentVersionEntity : IVersionEntity
    {
        private readonly IDocumentData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly DocumentModel _originalModel;
        private readonly DocumentModel _modifiedModel;
        private readonly Guid _mandatorId;
        private VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        public DocumentVersionEntity(IDocumentData dataAccess, VersionCommitManager commitManager, DocumentModel originalModel, DocumentModel modifiedModel, Guid mandatorId)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;
            // The table and key column names are fixed here. The coordinator reads TableName for
            // its error messages and passes the whole info object to the commit.
            _commitInfo = new VersionCommitInfo("tblDocuments", "id", false, false, false);
        }

       
        public Result<bool> SaveVersionIfModified()
        {
            if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty) throw new Exception("modifiedModel must have a valid Id");

            Result<Document> documentVersionResult;
            // An original that is null or has no Id is handled like a new document: it is not
            // mapped, and a version is written whatever the comparison says.
            var originalModelIsEmpty = _originalModel == null || !_originalModel.Id.HasValue;
            var modifiedDocumentResult = DocumentMapper.MapViewToDto(_modifiedModel, _mandatorId);
            if (modifiedDocumentResult.Failure) throw new Exception("Failed to map modified document model.");

            var document = modifiedDocumentResult.Value;
            Document originalDocument= null; 

            if (!originalModelIsEmpty)
            {
                var originalValueResult = DocumentMapper.MapViewToDto(_originalModel, _mandatorId);
                if (originalValueResult.Failure) throw new Exception("Failed to map original model.");
                originalDocument = originalValueResult.Value;
            }

            var isModified = !DocumentComparer.DataComparer.Equals(originalDocument, document);

            if (originalModelIsEmpty | isModified)
            {
                if (modifiedDocumentResult.Failure) throw new Exception("Failed to map modified document model.");
                
                documentVersionResult = _dataAccess.CreateTempVersion(modifiedDocumentResult.Value);
                
                // On failure the commit manager is told to roll back. On success, a step that
                // deletes exactly this temporary version, found by its id and version number, is
                // queued under the table name.
                if (documentVersionResult.Failure) _commitManager.Rollback();
                else _commitManager.AddRollback(_commitInfo.TableName, () => _dataAccess.RemoveTempVersion(documentVersionResult.Value.Id, documentVersionResult.Value.Version));
                
                if (documentVersionResult.Failure) return Result.Fail(false, $"Failed to save document version");
                return Result.Ok(true);    
            } 
            
            return Result.Ok(false);  
        }
    }
}
