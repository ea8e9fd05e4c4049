using System;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Marks a model property that a view comparer leaves out: bookkeeping such as created or
    /// modified data, or UI state such as a tab index, whose change is no edit of the model.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class NotViewEquatableAttribute : Attribute
    {
    }
}
