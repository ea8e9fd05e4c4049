/*
 * Compares two object models by their Description alone through a static Equals and GetHashCode.
 */
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Comparers.ObjectComparer
{
    /// <summary>
    /// View comparison of objects by their description, null and "" alike.
    /// </summary>
    public static class ObjectModelDescriptionViewComparer
    {
        public static bool Equals(ObjectModel x, ObjectModel y)
        {
            // Two null models count as equal here; a null and a non-null model never do.
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;
            // Title and every other property are left out.
            return ValueEquality.AreStringsEqual(x.Description, y.Description);
        }

        public static int GetHashCode(ObjectModel obj)
        {
            if (obj == null) return 0;
            return HashUtilities.HashString(obj.Description);
        }
    }
}
