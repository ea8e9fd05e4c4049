using System;
using System.Data;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// The user's first and last name; empty when the mandator has no such user.
        /// </summary>
        public static string GetUserName(int userId, Guid mandatorId)
        {
            DataRow row = Select(userId);
            if (row == null || row["mandator_id"] == DBNull.Value || new Guid(row["mandator_id"].ToString()) != mandatorId)
            {
                return string.Empty;
            }
            return (row["Vorname"] + " " + row["Nachname"]).Trim();
        }
    }
}
