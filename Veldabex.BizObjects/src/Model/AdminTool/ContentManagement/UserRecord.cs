/*
 * Abstract base holding the user identity shared by the import, database and result records: an
 * optional numeric id, a login name, and first and last names.
 */
using System;

namespace Veldabex.BizObjects.Model.AdminTool.ContentManagement
{
    [Serializable]
    public abstract class UserRecord {
        public int? UserId { get; set;}
        public string LoginName { get; set; }
        public string UserFirstName { get; set; }
        public string UserLastName { get; set; }
        
        protected UserRecord() { }

        protected UserRecord(int? userId, string loginName, string userFirstName, string userLastName) {
            UserId = userId;
            LoginName = loginName;
            UserFirstName = userFirstName;
            UserLastName = userLastName;
        }
    }
}
