using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Comparers.ObjectComparer
{
    /// <summary>
    /// View comparison of objects by the titles the admin view edits: Title and
    /// TitleForLearners, null and "" alike. The type-specific comparers build on it.
    /// </summary>
    public static class ObjectModelTitleViewComparer
    {
        public static bool Equals(ObjectModel x, ObjectModel y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            return ValueEquality.AreStringsEqual(x.Title, y.Title)
                && ValueEquality.AreStringsEqual(x.TitleForLearners, y.TitleForLearners);
        }

        public static int GetHashCode(ObjectModel obj)
        {
            if (obj == null) return 0;
            return HashUtilities.CombineHashCodes(HashUtilities.HashString(obj.Title), HashUtilities.HashString(obj.TitleForLearners));
        }
    }
}
