using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The tests of the test engine, as the learner desktop reads them.
    /// </summary>
    public static class BOTests
    {
        /// <summary>
        /// The test's row (title, titleForLearners, player_id ...) in the language, or null where
        /// there is none.
        /// </summary>
        public static DataRow Select(Guid test_id, int language_id)
        {
            if (test_id.Equals(Guid.Empty)) return null;
            DataSet objData;
            var objParams = new List<SqlParameter>
            {
                new SqlParameter("@test_id", SqlDbType.UniqueIdentifier) { Value = test_id },
                new SqlParameter("@language_id", SqlDbType.Int) { Value = language_id }
            };
            DbAccess objDB = new DbAccess();
            try
            {
                int res = objDB.GetDataSetRows(out objData, "sp_GetTest", objParams);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("Error reading test ", "sp_GetTest", res);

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
