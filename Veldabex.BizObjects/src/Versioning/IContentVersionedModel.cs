using System;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Versioning
{
    /// <summary>
    /// A model whose content folder is versioned with it as an item content row.
    /// </summary>
    public interface IContentVersionedModel
    {
        ItemContent PrepareItemContent(Guid mandatorId, string contentTypeFolder);
    }
}
