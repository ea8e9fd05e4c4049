/*
 * Collects the outcome of an import: one result record per user, a set of new target group titles,
 * and counts of assignments and removals, which start at 0.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class UserTargetGroupImportResult
    {
        public List<UserTargetGroupResultRecord> Users { get; private set; }

        public HashSet<string> NewTargetGroups { get; private set; }

        public int TargetGroupAssignmentCount { get; set; }
        
        public int TargetGroupRemovalCount { get; set; }

        public UserTargetGroupImportResult() {
            Users = new List<UserTargetGroupResultRecord>();
            // Titles are compared ignoring case under the current culture, so "Sales" and "sales"
            // are kept only once.
            NewTargetGroups = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        }
    }
}
