using System;
using System.Linq;
using System.Reflection;

namespace WELRODOR.Utils
{
    public static class Reflection
    {
        /// <summary>
        /// Copies every public readable property of <paramref name="source"/> to the writable
        /// property of the same name and a compatible type on <paramref name="target"/>, e.g. the
        /// item fields of a mapped item model onto a document model.
        /// </summary>
        public static void CopyProperties(object source, object target)
        {
            if (source == null || target == null)
            {
                return;
            }
            var targetType = target.GetType();
            foreach (var property in source.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var targetProperty = FindProperty(targetType, property.Name);
                if (targetProperty != null && targetProperty.CanWrite && targetProperty.GetSetMethod() != null
                    && targetProperty.GetIndexParameters().Length == 0
                    && targetProperty.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    targetProperty.SetValue(target, property.GetValue(source, null), null);
                }
            }
        }

        /// <summary>
        /// The public instance property of that name declared closest to the type, so a property
        /// hidden with "new" is found once, in its most derived form.
        /// </summary>
        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (var current = type; current != null; current = current.BaseType)
            {
                var property = current.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }
            return null;
        }
    }
}
