/*
 * Wraps stored procedures for FAQ entries: a list for a mandator in the user's language, a
 * filtered, sorted and paged list, one entry, a create-or-update call and a physical delete. Every
 * method builds its own SqlParameter list, opens a new DbAccess, calls GetDataSetRows and closes
 * the connection in a finally block, so no connection state is shared between calls. The read
 * methods throw DatabaseException on a non-Success return code. Update and DeleteFAQEntryPhysical
 * report failure as Guid.Empty or false instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Data.SqlClient;

using Veldabex.Application;
using Veldabex.DataAccess;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Exceptions;
using log4net;

namespace Veldabex.BizObjects
{
    public class BOFAQEntries
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOFAQEntries));
        public enum FAQSortOrder
        {
            TITLE_ASC = 0,
            TITLE_DESC,
            MODIFIED_ASC,
            MODIFIED_DESC,
            MODIFIEDBY_ASC,
            MODIFIEDBY_DESC,
        }
        /// <summary>
        /// Get all records from Database
        /// </summary>
        public static DataTable Select(Guid mandator_id, AppUser user)
        {
            DataSet objData = null;
            List<SqlParameter> objParams;
            DataTable objRet = null;
            // user is dereferenced for LanguageId, so it must not be null.
            objParams = new List<SqlParameter>();
            objParams.Add(new SqlParameter("@mandator_id", mandator_id));
            objParams.Add(new SqlParameter("@language_id", user.LanguageId));
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out objData, "sp_GetFAQEntries", objParams);
                // Any code other than Success throws, and the finally block still closes the
                // connection before the exception leaves.
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading messages ",
                        "sp_GetFAQEntries", res);

                // The first table is taken without a count check, so the procedure must return at
                // least one result set.
                objRet = objData.Tables[0];
            }
            finally
            {
                objDB.CloseConnection();
            }
            return objRet;
        }

        /// <summary>
        /// Returns all records with paging support
        /// </summary>
        public static DataTable Select(Guid mandator_id, AppUser user, BOFAQEntries.FAQSortOrder sortOrder,
            String globalSearch, String lastModifiedByFilter,
            int nCursorPos, int? nMaxRecords, ref int nMaxRecordsInDatabase)
        {
            DataSet objData = null;
            List<SqlParameter> objParams = new List<SqlParameter>();
            objParams.Add(new SqlParameter("@mandator_id", mandator_id));
            objParams.Add(new SqlParameter("@language_id", user.LanguageId));
            // Sends how many languages the user's mandator has, so user.Mandator and its Languages
            // array must be set.
            objParams.Add(new SqlParameter("@mandatorLanguages", user.Mandator.Languages.Length));
            objParams.Add(new SqlParameter("@globalSearch", globalSearch));
            objParams.Add(new SqlParameter("@lastModifiedByFilter", lastModifiedByFilter));
            objParams.Add(new SqlParameter("@sortOrder", (int)sortOrder));
            objParams.Add(new SqlParameter("@cursorPos", nCursorPos));
            // A null page size and -1 both send an Int parameter with no value set; any other
            // number, including 0, is sent as given.
            objParams.Add(!nMaxRecords.HasValue || nMaxRecords == -1 ? new SqlParameter("@recordsPerPage", SqlDbType.Int)
                                                            : new SqlParameter("@recordsPerPage", nMaxRecords));
            // InputOutput: the caller's value goes in, and whatever the procedure writes back is
            // copied into nMaxRecordsInDatabase after the call.
            SqlParameter objParamInput = new SqlParameter("@recordsInDatabase", nMaxRecordsInDatabase);
            objParamInput.Direction = ParameterDirection.InputOutput;
            objParams.Add(objParamInput);

            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out objData, "sp_GetFAQEntryList", objParams);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading message list ",
                        "sp_GetFAQEntryList", res);

                DataTable objRet = null;
                if (objData.Tables != null)
                {
                    // The output value is read only after GetDataSetRows returns and is parsed
                    // from its string form, so a DBNull output makes int.Parse throw; it is
                    // written back even when the data set has no tables.
                    nMaxRecordsInDatabase = int.Parse(objParamInput.Value.ToString());
                    if (objData.Tables.Count > 0)
                        objRet = objData.Tables[0];
                }
                return objRet;
            }
            finally
            {
                objDB.CloseConnection();
            }
        }

        public static bool DeleteFAQEntryPhysical(Guid faq_id)
        {
            // An empty id returns false at once without opening a connection.
            if (faq_id.Equals(Guid.Empty)) return false;

            DataSet objData = null;
            List<SqlParameter> objParams;
            objParams = new List<SqlParameter>();
            objParams.Add(new SqlParameter("@faq_id", faq_id));
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out objData, "sp_DeleteFAQEntryPhysical", objParams);
                // Failure raises no exception here: the result is only whether the return code
                // equals Success.
                return (res == (int)DbAccess.ReturnCode.Success);
            }
            finally
            {
                objDB.CloseConnection();
            }
        }

        public static Guid Update(Guid mandator_id, AppUser user, Guid? faq_id, Guid? category_id, int language_id, string title, string body)
        {
            // Without a user, or with a UserId of zero or less, nothing is sent and Guid.Empty
            // comes back.
            if (user == null || user.UserId <= 0) return Guid.Empty;
            DataSet objData = null;
            List<SqlParameter> objParams;
            objParams = new List<SqlParameter>();
            objParams.Add(new SqlParameter("@mandator_id", mandator_id));
            objParams.Add(new SqlParameter("@user_id", user.UserId));
            objParams.Add(new SqlParameter("@language_id", language_id));
            // Null title, body or category become typed parameters with no value instead of being
            // left out, so the list always holds the same seven parameters.
            objParams.Add(title != null ? new SqlParameter("@title", title) : new SqlParameter("@title", SqlDbType.NVarChar));
            objParams.Add(body != null ? new SqlParameter("@body", body) : new SqlParameter("@body", SqlDbType.NText));
            objParams.Add(category_id.HasValue ? new SqlParameter("@category_id", category_id) : new SqlParameter("@category_id", SqlDbType.UniqueIdentifier));
            // A null faq_id and Guid.Empty are treated alike and send a UniqueIdentifier parameter
            // with no value; only a real id is passed through.
            objParams.Add(faq_id.HasValue && faq_id.HasValue && faq_id.Value != Guid.Empty ? new SqlParameter("@faq_id", faq_id) : new SqlParameter("@faq_id", SqlDbType.UniqueIdentifier));
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out objData, "sp_CreateFAQEntry", objParams);
                // The result Guid is read from the first column of the only row, and only when
                // exactly one table with exactly one row came back; any other shape falls through
                // to Guid.Empty, and the cast throws if that column is not a Guid.
                if (res == (int)DbAccess.ReturnCode.Success &&
                    objData != null && objData.Tables.Count == 1 && objData.Tables[0].Rows.Count == 1)
                    return (Guid)objData.Tables[0].Rows[0][0];
            }
            finally
            {
                objDB.CloseConnection();
            }
            return Guid.Empty;
        }

        public static DataRow Select(Guid faq_id, int language_id)
        {
            // An empty id returns null without a database call.
            if (faq_id.Equals(Guid.Empty)) return null;
            DataSet objData = null;
            List<SqlParameter> objParams;
            DataTable objRet = null;
            objParams = new List<SqlParameter>();
            objParams.Add(new SqlParameter("@faq_id", faq_id));
            objParams.Add(new SqlParameter("@language_id", language_id));
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out objData, "sp_GetFAQEntry", objParams);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading message ",
                        "sp_GetFAQ", res);

                // Only the first row of the first table is returned; an empty table ends with
                // null.
                if (objData.Tables[0].Rows.Count > 0)
                    return objData.Tables[0].Rows[0];
            }
            finally
            {
                objDB.CloseConnection();
            }
            return null;
        }
    }
}
