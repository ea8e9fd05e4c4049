using System.Collections.Generic;

namespace WELRODOR.Utils.Extensions
{
    public static class CollectionExtensions
    {
        /// <summary>
        /// Adds each of the items to a collection that has no AddRange of its own (for instance a
        /// MailAddressCollection or a dictionary).
        /// </summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
