using System;
using System.Collections.Generic;
using System.Linq;

namespace WELRODOR.Utils
{
    /// <summary>
    /// Value comparisons used to find out whether an edited model differs from the stored one.
    /// A null list or dictionary counts as empty; strings compare null and "" as equal.
    /// </summary>
    public static class ValueEquality
    {
        public static bool AreStringsEqual(string first, string second)
        {
            return string.Equals(first ?? string.Empty, second ?? string.Empty, StringComparison.Ordinal);
        }

        public static bool AreNullableGuidsEqual(Guid? first, Guid? second)
        {
            return first == second;
        }

        /// <summary>
        /// Same items; with <paramref name="compareOrder"/> also in the same order, otherwise as a
        /// multiset (each item the same number of times).
        /// </summary>
        public static bool AreListsEqual<T>(IList<T> first, IList<T> second, bool compareOrder = false)
        {
            return AreEnumerablesEqual(first, second, compareOrder);
        }

        public static bool AreEnumerablesEqual<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            return AreEnumerablesEqual(first, second, false);
        }

        public static bool AreDictionariesEqual<TKey, TValue>(IDictionary<TKey, TValue> first, IDictionary<TKey, TValue> second)
        {
            first = first ?? new Dictionary<TKey, TValue>();
            second = second ?? new Dictionary<TKey, TValue>();
            if (first.Count != second.Count)
            {
                return false;
            }
            TValue value;
            return first.All(pair => second.TryGetValue(pair.Key, out value) && EqualityComparer<TValue>.Default.Equals(pair.Value, value));
        }

        private static bool AreEnumerablesEqual<T>(IEnumerable<T> first, IEnumerable<T> second, bool compareOrder)
        {
            var a = (first ?? Enumerable.Empty<T>()).ToList();
            var b = (second ?? Enumerable.Empty<T>()).ToList();
            if (a.Count != b.Count)
            {
                return false;
            }
            if (compareOrder)
            {
                return a.SequenceEqual(b);
            }
            var comparer = EqualityComparer<T>.Default;
            var remaining = new List<T>(b);
            foreach (var item in a)
            {
                var index = remaining.FindIndex(other => comparer.Equals(item, other));
                if (index < 0)
                {
                    return false;
                }
                remaining.RemoveAt(index);
            }
            return true;
        }
    }
}
