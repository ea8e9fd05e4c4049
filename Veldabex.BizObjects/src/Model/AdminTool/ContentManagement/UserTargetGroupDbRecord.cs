/*
 * Pairs one user's identity with one target group record, so each instance is a single link
 * between a user and a group.
 */
using System;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class UserTargetGroupDbRecord : UserRecord {

        public MiniTargetGroupRecord TargetGroup { get; set; }

        public UserTargetGroupDbRecord() : base() {
            // nothing to do...
        }

        public UserTargetGroupDbRecord(int? userId, string loginName, string userFirstName, string userLastName, MiniTargetGroupRecord targetGroup)  : base(userId, loginName, userFirstName, userLastName){
            TargetGroup = targetGroup;
        }
    }
}
