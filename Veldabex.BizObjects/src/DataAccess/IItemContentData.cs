using System;
using Veldabex.Core;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Versioning access to an item's content row (tblItemContents). A successful create with a null
    /// value means the content did not change and no version was made.
    /// </summary>
    public interface IItemContentData
    {
        Result<Core.DTO.ItemContent> CreateTempVersion(Core.DTO.ItemContent itemContent, string currentContentFolder);

        bool RemoveTempVersion(Guid itemId, int version);
    }
}
