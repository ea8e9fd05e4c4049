/*
 * Stages a module's assigned items as temporary versions through IModuleData when the modified
 * list differs from the original, registering undo actions with the shared VersionCommitManager.
 * SaveVersionIfModified compares the two lists. When every item was removed it only registers a
 * rollback; otherwise CreateVersion writes each modified item. The caller collects CommitInfo,
 * whose HasRelations and HasTempVersions flags are updated while saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using WELRODOR.Utils;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Constants.Database;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.Versioning.Modules
{
    // Handles the version logic for Module Items
    public class ModuleItemsVersionEntity : IVersionEntity
    {
        #region Private Fields
        private readonly IModuleData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private Guid _moduleId;
        private readonly List<ModuleItem> _originaAssignedItems;
        private readonly List<ModuleItem> _modifiedAssignedItems;
        private readonly VersionCommitInfo _commitInfo;

        #endregion

        public ModuleItemsVersionEntity(
          IModuleData dataAccess,
          VersionCommitManager commitManager,
          Guid moduleId,
          List<ModuleItem> originaAssignedItems,
          List<ModuleItem> modifiedAssignedItems)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _moduleId = moduleId;
            _originaAssignedItems = originaAssignedItems;
            _modifiedAssignedItems = modifiedAssignedItems;
            // The constructor reads Count, so modifiedAssignedItems must be non-null here;
            // HasRelations starts as whether any items are assigned.
            _commitInfo = new VersionCommitInfo(TableConstants.ModuleItems, "module_id", true, modifiedAssignedItems.Count > 0);
        }

        #region Properties

        public VersionCommitInfo CommitInfo
        {
            get
            {
                return _commitInfo;
            }
        }
        #endregion
        // save version if modifications have been made
        public Result<bool> SaveVersionIfModified()
        {

            if (_moduleId == Guid.Empty)
            {
                throw new Exception("module ID  must have a valid Id");
            }
            if (_modifiedAssignedItems == null)
            {
                throw new Exception("Modified assigned items cannot be null");
            }
            _commitInfo.HasRelations = _modifiedAssignedItems.Count > 0;
            // Holds true when the lists are not equal, whatever its name suggests.
            var isModfiedEqualToOriginal = !ValueEquality.AreListsEqual(_originaAssignedItems, _modifiedAssignedItems, true);

            var isSaved = false;

            // Nothing is staged when the lists match, or when there is no original list and the
            // modified list is empty; isSaved then stays false.
            if ((_originaAssignedItems != null || _modifiedAssignedItems.Count != 0) 
                && isModfiedEqualToOriginal)
            {

                // Removing all items writes no temp rows; it only registers removal of the next
                // version after the first original's, e.g. originals at version 3 give a rollback
                // for version 4.
                if (_originaAssignedItems != null && _originaAssignedItems.Count > 0 && _modifiedAssignedItems.Count == 0)
                {
                    _commitInfo.HasTempVersions = true;
                    _commitManager.AddRollback(
                        _commitInfo.TableName, 
                        () => _dataAccess.RemoveAssignedItemsTempVersion(_moduleId, _originaAssignedItems.FirstOrDefault().Version+1)
                    );
                }
                else
                {
                    var versionResult = CreateVersion();
                    if (versionResult.Failure)
                    {
                        return Result.Fail(false, "Failed to save module item version");
                    }
                }

                isSaved = true;
            }

            return Result.Ok(isSaved);
        }
        // save version of any modifications
        private Result<bool> CreateVersion()
        {
            // Only the first successful create registers a rollback. latestVersion starts at -1
            // and then takes the version that create returned, so later items reuse it; if the
            // first returns 7, items two onward are sent with Version 7.
            var isFirstVersionentry = false;
            var latestVersion = -1;

            foreach (var item in _modifiedAssignedItems)
            {
                item.Version = latestVersion;
                // A new module's items carry no module id yet; they are staged under this module.
                item.ModuleId = _moduleId;

                var createVersionResult = _dataAccess.CreateAssignedItemsTempVersion(item);

                if (createVersionResult.Failure)
                {
                    // One failed item triggers the commit manager's rollback of everything
                    // registered so far, and the remaining items are not written.
                    _commitManager.Rollback();
                    return Result.Fail(false, "Failed to save module item version");
                }
                else
                {
                    if (!isFirstVersionentry)
                    {
                        _commitInfo.HasTempVersions = true;
                        _commitManager.AddRollback(_commitInfo.TableName,
                          () => _dataAccess.RemoveAssignedItemsTempVersion(_moduleId, createVersionResult.Value.Version));
                        isFirstVersionentry = true;
                        latestVersion = createVersionResult.Value.Version;
                    }
                }
            }

            return Result.Ok(true);
        }
    }


}
