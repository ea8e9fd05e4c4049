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

        /// <summary>
        /// Sort order of a library list, sent to the procedures as its number.
        /// </summary>
        public enum SortSpec
        {
            TitleAsc = 0,
            TitleDesc,
            FolderNameAsc,
            FolderNameDesc,
            ImportedByAsc,
            ImportedByDesc,
            ImportedDateAsc,
            ImportedDateDesc
        }

        /// <summary>
        /// Compares the library's folders on disk (one folder an entry) with the entries the
        /// database knows (column "folderName"): for import, the folders the database lacks; with
        /// slideOut (removal), the entries whose folder is gone. The list is filtered (global
        /// filter on title and folder, importer, import day), sorted and paged; total gets the
        /// count before paging.
        /// </summary>
        public static DataTable SelectFromFileSystem(AppUser appUser, DataTable databaseEntries, LibraryType libraryType, SortSpec sortOrder, int cursorPos, int maxRecords,
            out int total, string filterGlobal, string filterImportedBy, DateTime? filterImportedDate, Guid mandatorId, bool slideOut)
        {
            var result = databaseEntries != null ? databaseEntries.Clone() : new DataTable();
            foreach (var column in new[] { "folderName", "title" })
            {
                if (!result.Columns.Contains(column))
                    result.Columns.Add(column, typeof(string));
            }
            string folder = GetMaterialFolderAsUnc(libraryType, mandatorId);
            var onDisk = new HashSet<string>(Directory.Exists(folder) ? Directory.GetDirectories(folder).Select(Path.GetFileName) : Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var known = databaseEntries == null ? new List<DataRow>() : databaseEntries.Rows.Cast<DataRow>().ToList();
            var knownFolders = new HashSet<string>(known.Where(r => databaseEntries.Columns.Contains("folderName")).Select(r => r["folderName"].ToString()), StringComparer.OrdinalIgnoreCase);

            var rows = new List<DataRow>();
            if (slideOut)
            {
                rows.AddRange(known.Where(r => !onDisk.Contains(r.Table.Columns.Contains("folderName") ? r["folderName"].ToString() : string.Empty)).Select(r => { var row = result.NewRow(); row.ItemArray = r.ItemArray; return row; }));
            }
            else
            {
                foreach (var name in onDisk.Where(n => !knownFolders.Contains(n)))
                {
                    var row = result.NewRow();
                    row["folderName"] = name;
                    row["title"] = name;
                    rows.Add(row);
                }
            }

            string global = (filterGlobal ?? string.Empty).Trim('*', '%', ' ');
            string importer = (filterImportedBy ?? string.Empty).Trim('*', '%', ' ');
            rows = rows.Where(r => global.Length == 0 || Text(r, "title").IndexOf(global, StringComparison.OrdinalIgnoreCase) >= 0 || Text(r, "folderName").IndexOf(global, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(r => importer.Length == 0 || Text(r, "importedBy").IndexOf(importer, StringComparison.OrdinalIgnoreCase) >= 0)
                .Where(r => !filterImportedDate.HasValue || (r.Table.Columns.Contains("importedDate") && !r.IsNull("importedDate") && ((DateTime)r["importedDate"]).Date == filterImportedDate.Value.Date))
                .ToList();

            string sortColumn = sortOrder <= SortSpec.TitleDesc ? "title" : sortOrder <= SortSpec.FolderNameDesc ? "folderName" : sortOrder <= SortSpec.ImportedByDesc ? "importedBy" : "importedDate";
            bool descending = ((int)sortOrder) % 2 == 1;
            rows = (descending ? rows.OrderByDescending(r => SortKey(r, sortColumn)) : rows.OrderBy(r => SortKey(r, sortColumn))).ToList();

            total = rows.Count;
            foreach (var row in rows.Skip(Math.Max(cursorPos, 0)).Take(maxRecords > 0 ? maxRecords : int.MaxValue))
            {
                result.Rows.Add(row);
            }
            return result;
        }

        private static string Text(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && !row.IsNull(column) ? row[column].ToString() : string.Empty;
        }

        private static IComparable SortKey(DataRow row, string column)
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column))
                return string.Empty;
            return row[column] as IComparable ?? row[column].ToString();
        }
    }
}
