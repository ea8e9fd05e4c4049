using System;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Writes rating categories.
    /// </summary>
    public interface IRatingData
    {
        /// <summary>
        /// Creates the category for the user's mandator and returns its id.
        /// </summary>
        Result<Guid> New(RatingCategoryModel model, int currentUserId, bool trainingsMultiMandator, bool excludeFromRelatedItems);

        /// <summary>
        /// Updates the category and returns it as stored.
        /// </summary>
        Result<RatingCategory> Update(RatingCategoryModel model, int currentUserId);
    }
}
