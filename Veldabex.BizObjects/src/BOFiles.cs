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
            DataExchangeDocument = 1,
            QuestionImage = 2,
            QuestionImported = 3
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
            SaveFile(fileId, mandatorId, areaId, fileName, name, description, mimeType, fileClass, data, links, creatorUserId);
            return fileId;
        }

        /// <summary>
        /// Stores the file under the id it has, replacing what was stored there before.
        /// </summary>
        public static void UpdateExistingFile(Guid mandatorId, Guid fileId, string fileName, string name, string description, string mimeType, FileClasses fileClass, byte[] data, string links, int userId)
        {
            SaveFile(fileId, mandatorId, null, fileName, name, description, mimeType, fileClass, data, links, userId);
        }

        private static void SaveFile(Guid fileId, Guid mandatorId, Guid? areaId, string fileName, string name, string description, string mimeType, FileClasses fileClass, byte[] data, string links, int creatorUserId)
        {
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
        }

        /// <summary>
        /// Removes the file from the database.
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
        /// The file's name, MIME type, content and size; the values stay as they are when there is
        /// no such file.
        /// </summary>
        public static void SelectFile(Guid fileId, ref string fileName, ref string mimeType, ref byte[] content, ref int fileSize)
        {
            DataRow row = SelectFile(fileId);
            if (row == null)
                return;
            fileName = row["fileName"] as string ?? string.Empty;
            mimeType = row["contentType"] as string ?? string.Empty;
            content = row["data"] as byte[];
            fileSize = row["size"] is int ? (int)row["size"] : (content != null ? content.Length : 0);
        }

        /// <summary>
        /// The file's title, name and description; empty where there is no such file.
        /// </summary>
        public static void SelectFile(Guid fileId, out string title, out string fileName, out string description)
        {
            DataRow row = SelectFile(fileId);
            title = row.GetColumnValue("title", string.Empty);
            fileName = row.GetColumnValue("fileName", string.Empty);
            description = row.GetColumnValue("description", string.Empty);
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
        /// The address at which the application hands out a stored file; inline files (images)
        /// are shown in the page rather than downloaded.
        /// </summary>
        public static string GetFileURL(string urlRoot, string fileId, bool inline)
        {
            return CommonHelper.GetFullAppUrl("/File/Get", new { id = fileId, inline }, urlRoot);
        }

        /// <summary>
        /// As above, with the name the file is handed out under; an empty name keeps the stored one.
        /// </summary>
        public static string GetFileURL(string urlRoot, string fileId, string fileName, bool inline)
        {
            return CommonHelper.GetFullAppUrl("/File/Get", new { id = fileId, name = string.IsNullOrEmpty(fileName) ? null : fileName, inline }, urlRoot);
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
