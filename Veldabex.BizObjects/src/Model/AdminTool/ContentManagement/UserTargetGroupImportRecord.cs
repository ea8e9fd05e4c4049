/*
 * One import entry made of a login name, the target group titles it lists and a manager flag; the
 * base id and names stay null.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class UserTargetGroupImportRecord : UserRecord {

        public List<string> TargetGroupTitles { get; private set; }

        public bool TargetGroupManager { get; private set; }

        public UserTargetGroupImportRecord() : base() {
            TargetGroupTitles = new List<string>();
            TargetGroupManager = false;
        }

        public UserTargetGroupImportRecord(string loginName, List<string> targetGroupTitles, int targetGroupManager) : base(null, loginName, null, null) {
            TargetGroupTitles = targetGroupTitles;
            // Only the value 1 sets the flag, so 0, 2 or any other number leaves it false.
            TargetGroupManager = (targetGroupManager == 1);
        }
    }
}
