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
        /// Sort orders of a library list (the procedures' @sortOrder); each descending order
        /// follows its ascending one.
        /// </summary>
        public enum SortSpec
        {
            FolderName_Asc,
            FolderName_Desc,
            Title_Asc,
            Title_Desc,
            ImportedBy_Asc,
            ImportedBy_Desc,
            ImportedDate_Asc,
            ImportedDate_Desc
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

        /// <summary>
        /// Compares the folders of the mandator's library folder on disk with the library's
        /// database records (column folderName): without slideOut the folders that have no record
        /// yet (to be imported, titled by their folder and dated by their last change), with
        /// slideOut the records whose folder is gone (to be removed). The result is filtered,
        /// sorted and paged like the database list; recordsInDatabase is the count before paging.
        /// </summary>
        public static DataTable SelectFromFileSystem(AppUser appUser, DataTable databaseRecords, LibraryType libraryType, SortSpec sortOrder,
            int cursorPos, int maxRecords, out int recordsInDatabase, string filterGlobal, string filterImportedBy, DateTime? filterImportedDate,
            Guid mandatorId, bool slideOut)
        {
            var records = databaseRecords ?? new DataTable();
            if (!records.Columns.Contains("folderName"))
                records.Columns.Add("folderName", typeof(string));

            var directory = new DirectoryInfo(GetMaterialFolderAsUnc(libraryType, mandatorId));
            var folders = directory.Exists ? directory.GetDirectories() : new DirectoryInfo[0];
            var known = new HashSet<string>(records.Rows.Cast<DataRow>().Select(r => r["folderName"].ToString()), StringComparer.OrdinalIgnoreCase);
            var result = records.Clone();

            if (slideOut)
            {
                var existing = new HashSet<string>(folders.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                foreach (DataRow row in records.Rows)
                {
                    if (!existing.Contains(row["folderName"].ToString()))
                        result.ImportRow(row);
                }
            }
            else
            {
                foreach (var folder in folders.Where(f => !known.Contains(f.Name)))
                {
                    var row = result.NewRow();
                    row["folderName"] = folder.Name;
                    if (result.Columns.Contains("title"))
                        row["title"] = folder.Name;
                    if (result.Columns.Contains("importedDate"))
                        row["importedDate"] = folder.LastWriteTime;
                    result.Rows.Add(row);
                }
            }

            var matches = result.Rows.Cast<DataRow>().Where(row =>
                MatchesPattern(row, filterGlobal, "folderName", "title")
                && MatchesPattern(row, filterImportedBy, "importedBy")
                && (!filterImportedDate.HasValue || (result.Columns.Contains("importedDate") && CommonHelper.GetDate(row["importedDate"])?.Date == filterImportedDate.Value.Date)))
                .ToList();
            recordsInDatabase = matches.Count;

            var sorted = result.Clone();
            foreach (var row in Sort(matches, sortOrder).Skip(Math.Max(cursorPos, 0)).Take(maxRecords < 0 ? int.MaxValue : maxRecords))
                sorted.ImportRow(row);
            return sorted;
        }

        /// <summary>
        /// Whether one of the columns matches the filter, case-insensitively, '*' standing for any
        /// text; an empty filter matches every row, a missing column none.
        /// </summary>
        private static bool MatchesPattern(DataRow row, string filter, params string[] columns)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return true;
            var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(filter.Trim()).Replace("\\*", ".*") + "$";
            return columns.Any(c => row.Table.Columns.Contains(c) && row[c] != DBNull.Value
                && System.Text.RegularExpressions.Regex.IsMatch(row[c].ToString(), pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }

        private static IEnumerable<DataRow> Sort(IEnumerable<DataRow> rows, SortSpec sortOrder)
        {
            string column;
            switch (sortOrder)
            {
                case SortSpec.Title_Asc:
                case SortSpec.Title_Desc:
                    column = "title";
                    break;
                case SortSpec.ImportedBy_Asc:
                case SortSpec.ImportedBy_Desc:
                    column = "importedBy";
                    break;
                case SortSpec.ImportedDate_Asc:
                case SortSpec.ImportedDate_Desc:
                    column = "importedDate";
                    break;
                default:
                    column = "folderName";
                    break;
            }
            Func<DataRow, object> key = row => row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? row[column] : null;
            return ((int)sortOrder % 2 == 1)
                ? rows.OrderByDescending(key, Comparer<object>.Default)
                : rows.OrderBy(key, Comparer<object>.Default);
        }
    }
}
