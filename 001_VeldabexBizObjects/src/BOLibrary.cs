using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Exceptions;
using Veldabex.ConfigurationSections;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using System.IO;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The file libraries of a mandator.
    /// </summary>
    public class BOLibrary
    {
        /// <summary>
        /// The kind of library; the number is the procedures' libraryType_id.
        /// </summary>
        public enum LibraryType
        {
            Library = 1,
            Documents = 2
        }

        /// <summary>
        /// Where a library entry's file lies below the library folder: its directories and its
        /// file name, read from the entry's href ("dir/sub/file.pdf").
        /// </summary>
        public class LocationInfo
        {
            public LocationInfo(string href)
            {
                var parts = (href ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                Directory = parts.Take(Math.Max(parts.Length - 1, 0)).ToArray();
                File = parts.LastOrDefault() ?? string.Empty;
            }

            public string[] Directory { get; }

            public string File { get; }
        }

        /// <summary>
        /// The web folder of the user's mandator's library (as GetMaterialFolderAsUnc on disk),
        /// ending with '/'; "%hostname%" in it becomes the request's host.
        /// </summary>
        public static string GetMaterialFolderAsUrl(LibraryType libraryType, AppUser user, string host)
        {
            var folder = libraryType == LibraryType.Library
                ? VeldabexConfiguration.ContentFolders.Library.WebFolder
                : VeldabexConfiguration.ContentFolders.Documents.WebFolder;
            folder = (folder ?? string.Empty).Replace("%hostname%", host);
            return LinkBuilder.JoinPath(folder, user.MandantId.ToString()) + "/";
        }

        /// <summary>
        /// The library entry (title, href ...) as the user may see it, in the given language or the
        /// user's; null where there is none.
        /// </summary>
        public static DataRow SelectSingle(Guid library_id, AppUser user, int? language_id)
        {
            DataSet ds;
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@library_id", SqlDbType.UniqueIdentifier) { Value = library_id },
                new SqlParameter("@user_id", SqlDbType.Int) { Value = user.UserId },
                new SqlParameter("@language_id", SqlDbType.Int) { Value = language_id ?? user.LanguageId }
            };
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetLibraryEntry", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetLibraryEntry", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The mandator's folder of the library on disk: the content folder's file path and the
        /// mandator's id below it (Guid.Empty: the master mandator's folder).
        /// </summary>
        public static string GetMaterialFolderAsUnc(LibraryType libraryType, Guid mandatorId)
        {
            var folders = VeldabexConfiguration.ContentFolders;
            var folder = folders == null ? null : (libraryType == LibraryType.Documents ? folders.Documents : folders.Library);
            return Path.Combine(folder == null ? string.Empty : folder.FilePath ?? string.Empty, mandatorId.ToString());
        }
    }
}
