using System;
using System.Data;
using System.Data.SqlClient;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        /// <summary>
        /// The user account of a trainer (intUserCn, descUserCn, Vorname, Nachname, email, the
        /// business address columns, companyAD, title, Language_ID, vitero_id); null where the
        /// trainer has no user account.
        /// </summary>
        public static DataRow SelectUserDataRow(Guid trainer_id)
        {
            DataTable table = DbUtil.SelectTable("sp_GetTrainerUserData", new SqlParameter("@trainer_id", trainer_id));
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }
    }
}
