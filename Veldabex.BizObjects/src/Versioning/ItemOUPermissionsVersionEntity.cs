/*
 * Versions the organisation-unit permission map of one item. The permissions are copied into
 * dictionaries keyed by unit id, with each Right stored as its int value, and are compared by
 * value. A temporary version is written only when they differ. The commit info's HasRelations and
 * HasTempVersions flags are set from this data, and a version that is created gets a rollback step
 * on the shared commit manager.
 */
using System.Collections.Generic;
using System.Linq;
using System;

using Veldabex.Core.Enums;
using Veldabex.Core;

using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core.DTO;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Versioning
{
    public class ItemOUPermissionsVersionEntity : IVersionEntity
    {
        private readonly IItemOUPermissionsData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly Dictionary<Guid, int> _originalPermissions;
        private readonly Dictionary<Guid, int> _modifiedPermissions;
        private readonly Guid _itemId;
        
        private VersionCommitInfo _commitInfo;

        public ItemOUPermissionsVersionEntity(IItemOUPermissionsData dataAccess, VersionCommitManager commitManager, Guid itemId, Dictionary<Guid, Right> originalPermissions, Dictionary<Guid, Right> modifiedPermissions)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
           
            _itemId = itemId;
            // A null original stays null. A null modified set would make ToDictionary throw, so
            // callers must supply the modified permissions.
            _originalPermissions = originalPermissions?.ToDictionary(item => item.Key, item => (int)item.Value);
            _modifiedPermissions = modifiedPermissions.ToDictionary(item => item.Key, item => (int)item.Value);
            _commitInfo = new VersionCommitInfo("tblItemsOUPermissions", "item_id", true, _modifiedPermissions.Count > 0, false);
        }

        public VersionCommitInfo CommitInfo => _commitInfo;

        public Result<bool> SaveVersionIfModified()
        {
            if (_itemId == Guid.Empty) throw new Exception("item must have a valid Id"); 
            Result<ItemOUPermissions> itemPermissionsVersionResult;
            
            _commitInfo.HasRelations = _modifiedPermissions.Count > 0;
            
            var hasPermissinonsChanged = !ValueEquality.AreDictionariesEqual(_originalPermissions, _modifiedPermissions);
            // A null original together with an empty modified set writes nothing, even if the
            // comparison reports them as different. For example, a new item with no unit
            // permissions returns Ok(false).
            if ((_originalPermissions is not null || _modifiedPermissions.Count != 0 )& hasPermissinonsChanged)
            {
                itemPermissionsVersionResult = _dataAccess.CreateOUPermissionsTempVersion(new ItemOUPermissions()
                {
                    ItemId = _itemId,
                    Permissions = _modifiedPermissions
                });

                if (itemPermissionsVersionResult.Failure) 
                {
                    _commitManager.Rollback();
                    return Result.Fail(false, itemPermissionsVersionResult.Error);            
                }

                // HasTempVersions is set only on this path, after the temporary version has been
                // written.
                _commitInfo.HasTempVersions = true; 
                _commitManager.AddRollback(_commitInfo.TableName, () => _dataAccess.RemoveOUPermissionsTempVersion(itemPermissionsVersionResult.Value.ItemId, itemPermissionsVersionResult.Value.Version));
                return Result.Ok(true);
            }
            return Result.Ok(false);
        }
    }
}
