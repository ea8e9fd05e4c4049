using Veldabex.Core.DTO;

namespace Veldabex.BizObjects.Comparers.ObjectComparer
{
    /// <summary>
    /// Decides whether an edit changed an object's versioned row (tblObjects).
    /// </summary>
    public static class DataComparer
    {
        public static bool Equals(Object x, Object y)
        {
            return ModelComparer<Object>.Data.Equals(x, y);
        }

        public static int GetHashCode(Object obj)
        {
            return ModelComparer<Object>.Data.GetHashCode(obj);
        }
    }
}
