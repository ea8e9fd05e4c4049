using System.Linq;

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
                var targetProperty = targetType.GetProperty(property.Name);
                if (targetProperty != null && targetProperty.CanWrite && targetProperty.GetSetMethod() != null
                    && targetProperty.GetIndexParameters().Length == 0
                    && targetProperty.PropertyType.IsAssignableFrom(property.PropertyType))
                {
                    targetProperty.SetValue(target, property.GetValue(source, null), null);
                }
            }
        }
    }
}
