using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a rating category as the editor shows it.
    /// </summary>
    public static class RatingCategoryComparer
    {
        public static IEqualityComparer<Veldabex.BizObjects.Model.AdminTool.ContentManagement.RatingCategoryModel> ViewComparer => ModelComparer<Veldabex.BizObjects.Model.AdminTool.ContentManagement.RatingCategoryModel>.View;
    }
}
