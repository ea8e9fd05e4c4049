using System;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Hash codes for IEqualityComparer implementations that compare several values.
    /// </summary>
    public static class HashUtilities
    {
        /// <summary>
        /// Combines the hash codes of the values in order; a null value counts as 0.
        /// </summary>
        public static int CombineHashCodes(params object[] values)
        {
            unchecked
            {
                var hash = 17;
                foreach (var value in values ?? new object[0])
                {
                    hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
                }
                return hash;
            }
        }

        /// <summary>
        /// Hash of a string that fits <see cref="ValueEquality.AreStringsEqual"/>: null and "" hash alike.
        /// </summary>
        public static int HashString(string value)
        {
            return StringComparer.Ordinal.GetHashCode(value ?? string.Empty);
        }
    }
}
