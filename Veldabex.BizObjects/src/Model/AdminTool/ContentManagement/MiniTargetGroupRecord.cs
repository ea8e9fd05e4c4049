/*
 * Lightweight record of one target group, used by the user target group records: an optional
 * numeric id, a title, an optional rule id and a manager flag. TitleComparer treats two records as
 * equal when their titles match ignoring case under the current culture, so records can be
 * deduplicated by title in sets, dictionaries or LINQ.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class MiniTargetGroupRecord {

        /// <summary>
        /// A single shared instance that compares titles only and ignores the id, the rule id and
        /// the manager flag.
        /// </summary>
        public static IEqualityComparer<MiniTargetGroupRecord> TitleComparer {
            get {
                return TitleComparerInstance;
            }
        }

        public int? TargetGroupId { get; set; }

        public string TargetGroupTitle { get; set; }

        public Guid? RuleId { get; set; }

        public bool TargetGroupManager { get; set; }

        public MiniTargetGroupRecord() { 
            // nothing to do...
        }

        /// <summary>
        /// Sets only the title; the id and the rule id stay null.
        /// </summary>
        public MiniTargetGroupRecord(string targetGroupTitle) {
            TargetGroupTitle = targetGroupTitle;
        }

        public MiniTargetGroupRecord(int? targetGroupId, string targetGroupTitle, Guid? ruleId ) {
            TargetGroupId = targetGroupId;
            TargetGroupTitle = targetGroupTitle;
            RuleId = ruleId;
        }

        private static readonly IEqualityComparer<MiniTargetGroupRecord> TitleComparerInstance = new MiniTargetGroupEqualityComparer();
        
        private sealed class MiniTargetGroupEqualityComparer : IEqualityComparer<MiniTargetGroupRecord>
        {
            public bool Equals(MiniTargetGroupRecord x, MiniTargetGroupRecord y)
            {
                if (ReferenceEquals(x, y)) return true;
                if (ReferenceEquals(x, null)) return false;
                if (ReferenceEquals(y, null)) return false;
                // Records of different runtime types never match, even when their titles are
                // equal.
                if (x.GetType() != y.GetType()) return false;
                return string.Equals(x.TargetGroupTitle, y.TargetGroupTitle, StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// The hash ignores case like Equals, so "Sales" and "SALES" hash alike and a hashed
            /// set keeps only one of them.
            /// </summary>
            public int GetHashCode(MiniTargetGroupRecord obj)
            {
                // A null title hashes to 0, and Equals also treats two null titles as equal.
                if (obj.TargetGroupTitle == null) return 0;
                return StringComparer.CurrentCultureIgnoreCase.GetHashCode(obj.TargetGroupTitle);
            }
        }
    }

    
}
