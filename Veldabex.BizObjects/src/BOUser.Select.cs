using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOUser
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOUser));

        /// <summary>
        /// The user's row (user_id, mandator_id, descUserCn, firstname, lastname, Language_ID, ...),
        /// or null where there is none.
        /// </summary>
        public static DataRow SelectByID(int user_id)
        {
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetUser", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id }
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetUser", res);
            }
            finally
            {
                access.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The user's row in the user table's own columns (intUserCn, descUserCn, Vorname,
        /// Nachname, email, Language_ID, gender, SecurityID, mandator_id), or null where there is none.
        /// </summary>
        public static DataRow Select(int userId)
        {
            DataSet ds;
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_SelectUser", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", SqlDbType.Int) { Value = userId }
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_SelectUser", res);
            }
            finally
            {
                access.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The id of the user that the mandator's automatic jobs act as; null where the mandator
        /// has none.
        /// </summary>
        public static int? GetAutoScriptUser(Guid mandatorId)
        {
            var parameters = new List<SqlParameter> { new SqlParameter("@mandator_id", mandatorId) };
            DbAccess access = new DbAccess();
            try
            {
                object id = access.ExecuteScalar("sp_GetAutoScriptUser", parameters);
                return id == null || id == DBNull.Value ? (int?)null : Convert.ToInt32(id);
            }
            finally
            {
                access.CloseConnection();
            }
        }

        /// <summary>
        /// Whether the password matches one of the user's former passwords that the history
        /// keeps. The history holds salted hashes, so each is verified here, not in the database.
        /// </summary>
        public static bool IsPasswordAlreadyUsed(int userId, string password)
        {
            DataSet ds;
            var parameters = new List<SqlParameter> { new SqlParameter("@user_id", userId) };
            DbAccess access = new DbAccess();
            try
            {
                int res = access.GetDataSetRows(out ds, "sp_GetUserPasswordHistory", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading the password history of user " + userId, "sp_GetUserPasswordHistory", res);
            }
            finally
            {
                access.CloseConnection();
            }
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                if (row["password"] != DBNull.Value && Cryptor.VerifyPassword(row["password"].ToString(), password))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
