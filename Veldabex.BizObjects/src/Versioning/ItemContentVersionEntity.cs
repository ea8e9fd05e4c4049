/*
 * Writes a temporary version of an item's content rows through the item content data layer,
 * passing along the current content folder. Change detection is left to the data layer: a
 * successful result with a null value means nothing was written. A written version is paired with
 * a rollback step on the shared commit manager.
 */
using Veldabex.Core.DTO;
using Veldabex.Core;
using System;

using log4net;
using Veldabex.BizObjects.DataAccess;

namespace Veldabex.BizObjects.Versioning
{
    public class ItemContentVersionEntity : IVersionEntity
    {
        private readonly IItemContentData _dataAccess;
        private readonly VersionCommitManager _commitManager;
        private readonly ItemContent _itemContent;
        private readonly string _currentContentFolder;
        private static readonly ILog Log = LogManager.GetLogger(typeof(ItemContentVersionEntity));
        private VersionCommitInfo _commitInfo;

        public VersionCommitInfo CommitInfo => _commitInfo;

        public ItemContentVersionEntity(IItemContentData dataAccess, VersionCommitManager commitManager, ItemContent itemContent, string currentContentFolder)
        {
            _dataAccess = dataAccess;
            _commitManager = commitManager;
            _itemContent = itemContent;
            _currentContentFolder = currentContentFolder;
            _commitInfo = new VersionCommitInfo("tblItemContents", "item_id", false, false, false);
        }

        public Result<bool> SaveVersionIfModified()
        {
            // Only a non-null content with an empty ItemId is rejected here. A null content is
            // passed on to the data layer unchanged.
            if (_itemContent is not null && _itemContent.ItemId == Guid.Empty) return Result.Fail(false, "itemContent must have a valid Id");
            
            var itemContentVersionResult = _dataAccess.CreateTempVersion(_itemContent, _currentContentFolder);
            if (itemContentVersionResult.Failure) 
            {
                Log.Error(itemContentVersionResult.Error);
                _commitManager.Rollback();
                return Result.Fail(false, $"Failed to save document version. {itemContentVersionResult.Error}");
            }

            var hadChanges = false;
            // A null value on a successful result counts as no change, so no rollback step is
            // queued and false is returned.
            if (itemContentVersionResult.Value is not null)
            {
                _commitManager.AddRollback(_commitInfo.TableName, () => _dataAccess.RemoveTempVersion(itemContentVersionResult.Value.ItemId, itemContentVersionResult.Value.Version));
                hadChanges = true;
            }

            return Result.Ok(hadChanges);
        }
    }
}
