using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Comparers
{
    /// <summary>
    /// Compares two models property by property, the way the XComparer.ViewComparer and
    /// XComparer.DataComparer instances decide whether an edit changed a model: a view comparison
    /// leaves out properties marked [NotViewEquatable], a data comparison takes every public
    /// property. Strings compare null and "" as equal; lists and dictionaries compare by content.
    /// </summary>
    public sealed class ModelComparer<T> : IEqualityComparer<T> where T : class
    {
        private readonly PropertyInfo[] _properties;

        private ModelComparer(bool viewOnly)
        {
            _properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Where(p => !viewOnly || !p.IsDefined(typeof(NotViewEquatableAttribute), true))
                .ToArray();
        }

        public static ModelComparer<T> View { get; } = new ModelComparer<T>(true);

        public static ModelComparer<T> Data { get; } = new ModelComparer<T>(false);

        public bool Equals(T x, T y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }
            if (x == null || y == null)
            {
                return false;
            }
            return _properties.All(p => AreValuesEqual(p.GetValue(x, null), p.GetValue(y, null)));
        }

        public int GetHashCode(T obj)
        {
            if (obj == null)
            {
                return 0;
            }
            // Only simple values take part, so equal content gives equal hashes.
            return HashUtilities.CombineHashCodes(_properties
                .Select(p => p.GetValue(obj, null))
                .Select(v => v is string s ? HashUtilities.HashString(s) : v is IEnumerable ? null : v)
                .ToArray());
        }

        private static bool AreValuesEqual(object first, object second)
        {
            if (first is string || second is string)
            {
                return ValueEquality.AreStringsEqual(first as string, second as string);
            }
            if (first is IDictionary || second is IDictionary)
            {
                var a = first as IDictionary;
                var b = second as IDictionary;
                var countA = a?.Count ?? 0;
                if (countA != (b?.Count ?? 0))
                {
                    return false;
                }
                return countA == 0 || a.Keys.Cast<object>().All(key => b.Contains(key) && AreValuesEqual(a[key], b[key]));
            }
            if (first is IEnumerable || second is IEnumerable)
            {
                var a = (first as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                var b = (second as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
                return a.Count == b.Count && a.Zip(b, AreValuesEqual).All(equal => equal);
            }
            return Equals(first, second);
        }
    }
}
