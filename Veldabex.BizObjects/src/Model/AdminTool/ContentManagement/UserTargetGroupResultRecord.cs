/*
 * A user's identity together with the list of target group records reported for that user. It can
 * be built from explicit values, from an import record or from a database record; the last two
 * copy only the user fields and start with an empty list.
 */
using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public class UserTargetGroupResultRecord : UserRecord {

        public List<MiniTargetGroupRecord> TargetGroups { get; private set; }

        public UserTargetGroupResultRecord() : base() {
            TargetGroups = new List<MiniTargetGroupRecord>();
        }

        public UserTargetGroupResultRecord(int? userId, string loginName, string userFirstName, string userLastName, List<MiniTargetGroupRecord> targetGroups)  : base(userId, loginName, userFirstName, userLastName){
            TargetGroups = targetGroups;
        }

        /// <summary>
        /// UserId stays null and the names come from the import record, whose own parameterized
        /// constructor leaves them null.
        /// </summary>
        public UserTargetGroupResultRecord(UserTargetGroupImportRecord importRecord) : base(null, importRecord.LoginName, importRecord.UserFirstName, importRecord.UserLastName) {
            TargetGroups = new List<MiniTargetGroupRecord>();
        }

        /// <summary>
        /// The database record's TargetGroup is not carried over; the list starts empty.
        /// </summary>
        public UserTargetGroupResultRecord(UserTargetGroupDbRecord dbRecord) : base(dbRecord.UserId, dbRecord.LoginName, dbRecord.UserFirstName, dbRecord.UserLastName) {
            TargetGroups = new List<MiniTargetGroupRecord>();
        }
    }
}
