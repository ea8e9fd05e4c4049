/*
 * Holds the fields of one module item record. Equality and hashing go to
 * ModuleItemComparer.DataComparer, so two instances compare by that comparer's rules rather than
 * by reference.
 */
using System;
using Veldabex.BizObjects;
using WELRODOR.Utils;
using Veldabex.BizObjects.Comparers;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class ModuleItem : IEquatable<ModuleItem>
    {
        /// <summary>
        /// The Id of this record.
        /// </summary>
        [NotViewEquatable]
        public Guid? Id { get; set; }

        /// <summary>
        /// The version of this record for optimistic locking persecption.
        /// </summary>
        [NotViewEquatable]
        public int Version { get; set; }
        public Guid ModuleId { get; set; }
        public int Hidden { get; set; }
        public int ManualStart { get; set; }
        public DateTime? AvailableFrom { get; set; }
        public DateTime? AvailableTo { get; set; }
        public int ShowInAppointments { get; set; }
        public int SortOrder { get; set; }
        public int? IsPrecondition { get; set; }
        public int? DependsOnPreconditions { get; set; }

        public Guid ItemId { get; set; }
        public int? IsOptional { get; set; }

        /// <summary>
        /// Both Equals overloads and GetHashCode use the same comparer, which keeps items that
        /// compare equal hashing alike in sets and dictionaries.
        /// </summary>
        public bool Equals(ModuleItem other)
        {
            return ModuleItemComparer.DataComparer.Equals(this, other);
        }

        public override bool Equals(object obj)
        {
            // An argument that is not a ModuleItem reaches the comparer as null.
            return ModuleItemComparer.DataComparer.Equals(this, obj as ModuleItem);
        }

        public override int GetHashCode()
        {
            return ModuleItemComparer.DataComparer.GetHashCode(this);
        }
    }
}
