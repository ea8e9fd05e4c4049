using System.Collections.Generic;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Decides whether an edit changed a topic area as the editor shows it.
    /// </summary>
    public static class TopicAreaComparer
    {
        public static IEqualityComparer<Veldabex.BizObjects.Model.AdminTool.ContentManagement.TopicAreaModel> ViewComparer => ModelComparer<Veldabex.BizObjects.Model.AdminTool.ContentManagement.TopicAreaModel>.View;
    }
}
