/*
 * Versions the link-specific data of an item. The modified link model is mapped to a link DTO, and
 * so is the original when there is one; the two are compared with the link data comparer. A new or
 * changed link gets a temporary version, with a matching rollback step on the shared commit
 * manager.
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
    public class LinkVersionEntity : IVersionEntity
    {
        private readonly ILinkData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly LinkModel _originalModel;
        private readonly LinkModel _modifiedModel;
        private readonly Guid _mandatorId;
        private VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        public LinkVersionEntity(ILinkData dataAccess, VersionCommitManager commitManager, LinkModel originalModel, LinkModel modifiedModel, Guid mandatorId)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _originalModel = originalModel;
            _modifiedModel = modifiedModel;
            _mandatorId = mandatorId;
            _commitInfo = new VersionCommitInfo("tblLinks", "id", false, false, false);
        }

        public Result<bool> SaveVersionIfModified()
        {
            if (!_modifiedModel.Id.HasValue || _modifiedModel.Id.Value == Guid.Empty) throw new Exception("modifiedModel must have a valid Id");

            Result<Link> linkVersionResult;
            // Only a null original counts as new here. An original without an Id is still mapped
            // and compared.
            var linkIsNew = _originalModel == null;
            var modifiedLinkResult = LinkMapper.MapViewToDto(_modifiedModel, _mandatorId);
            if (modifiedLinkResult.Failure) throw new Exception("Failed to map modified link model.");

            var link = modifiedLinkResult.Value;
            Link originalLink = null; 

            if (!linkIsNew)
            {
                var originalLinkResult = LinkMapper.MapViewToDto(_originalModel, _mandatorId);
                if (originalLinkResult.Failure) throw new Exception("Failed to map original model.");
                originalLink = originalLinkResult.Value;
            }

            var linkIsModified = !LinkComparer.DataComparer.Equals(originalLink, link);

            if (linkIsNew | linkIsModified)
            {
                linkVersionResult = _dataAccess.CreateTempVersion(link);
                // On failure the commit manager rolls back, and a failed result carrying the data
                // layer's error is returned. Otherwise a step that removes this temporary version
                // by id and version is queued.
                if (linkVersionResult.Failure) _commitManager.Rollback();
                else _commitManager.AddRollback(_commitInfo.TableName, () => _dataAccess.RemoveTempVersion(linkVersionResult.Value.Id, linkVersionResult.Value.Version));
                if (linkVersionResult.Failure) return Result.Fail(false, $"Failed to save link version. {linkVersionResult.Error}");    
            } 

            // Returns true whenever a version was written, so the coordinator knows to commit. For
            // example, an existing, unchanged link returns Ok(false) without calling the data
            // layer.
            return Result.Ok(linkIsNew | linkIsModified);  
        }
    }
}
