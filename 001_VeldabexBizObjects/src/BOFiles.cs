using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Files stored in the database.
    /// </summary>
    public class BOFiles
    {
        /// <summary>
        /// What a stored file is kept for; stored as tblFiles.fileClass.
        /// </summary>
        public enum FileClasses
        {
            Temporary = 0,
            DataExchangeDocument = 1
        }

        /// <summary>
        /// Stores a new file of the mandator and returns its id.
        /// </summary>
        public static Guid UploadNewFile(Guid mandatorId, string fileName, string name, string description, string mimeType, FileClasses fileClass, byte[] data, string links, int creatorUserId)
        {
            return UploadNewFile(mandatorId, null, fileName, name, description, mimeType, fileClass, data, links, creatorUserId);
        }

        /// <summary>
        /// Stores a new file of the mandator, in a data exchange area where one is given, and
        /// returns its id.
        /// </summary>
        public static Guid UploadNewFile(Guid mandatorId, Guid? areaId, string fileName, string name, string description, string mimeType, FileClasses fileClass, byte[] data, string links, int creatorUserId)
        {
            Guid fileId = Guid.NewGuid();
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", fileId),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) { Value = (object)areaId ?? DBNull.Value },
                new SqlParameter("@filename", fileName),
                new SqlParameter("@name", (object)name ?? DBNull.Value),
                new SqlParameter("@description", (object)description ?? DBNull.Value),
                new SqlParameter("@mimetype", mimeType),
                new SqlParameter("@fileClass", (int)fileClass),
                new SqlParameter("@filedata", SqlDbType.VarBinary, -1) { Value = data },
                new SqlParameter("@links", (object)links ?? DBNull.Value),
                new SqlParameter("@user_id", creatorUserId)
            };
            using (var db = new DbAccess())
            {
                int res = db.Execute("sp_SaveFile", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_SaveFile", res);
            }
            return fileId;
        }

        /// <summary>
        /// The file's row, or null where there is none.
        /// </summary>
        public static DataRow SelectFile(Guid fileId)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetFile", new List<SqlParameter> { new SqlParameter("@id", fileId) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetFile", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// Replaces the name, texts and data of a stored file.
        /// </summary>
        public static void UpdateExistingFile(Guid mandatorId, Guid fileId, string fileName, string name, string description, string mimeType, FileClasses fileClass, byte[] data, string links, int userId)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", fileId),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@filename", fileName),
                new SqlParameter("@name", (object)name ?? DBNull.Value),
                new SqlParameter("@description", (object)description ?? DBNull.Value),
                new SqlParameter("@mimetype", mimeType),
                new SqlParameter("@fileClass", (int)fileClass),
                new SqlParameter("@filedata", SqlDbType.VarBinary, -1) { Value = data },
                new SqlParameter("@links", (object)links ?? DBNull.Value),
                new SqlParameter("@user_id", userId)
            };
            using (var db = new DbAccess())
            {
                int res = db.Execute("sp_UpdateFile", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_UpdateFile", res);
            }
        }

        /// <summary>
        /// Removes a stored file and its data.
        /// </summary>
        public static void DeleteFilePhysical(Guid fileId)
        {
            using (var db = new DbAccess())
            {
                int res = db.Execute("sp_DeleteFilePhysical", new List<SqlParameter> { new SqlParameter("@id", fileId) });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_DeleteFilePhysical", res);
            }
        }

        /// <summary>
        /// One page of the mandator's files; null search text and order give all files in the
        /// procedure's order.
        /// </summary>
        public static DataTable GetFilesForMandator(Guid mandatorId, int cursorPosition, int? pageSize, ref int maxRecordsInDatabase, string searchText, string orderExpression)
        {
            var recordsInDatabase = new SqlParameter("@recordsInDatabase", SqlDbType.Int) { Direction = ParameterDirection.Output };
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@cursorPos", cursorPosition),
                new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = (object)pageSize ?? DBNull.Value },
                new SqlParameter("@search_text", SqlDbType.NVarChar, 255) { Value = (object)searchText ?? DBNull.Value },
                new SqlParameter("@order_expression", SqlDbType.NVarChar, 255) { Value = (object)orderExpression ?? DBNull.Value },
                recordsInDatabase
            };
            DataSet ds;
            using (var db = new DbAccess())
            {
                int res = db.GetDataSetRows(out ds, "sp_GetFilesForMandator", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetFilesForMandator", res);
            }
            maxRecordsInDatabase = CommonHelper.GetInt(recordsInDatabase.Value, 0);
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }
    }
}
