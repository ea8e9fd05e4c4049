using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using log4net;
using Dapper;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.ConfigurationSections;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Learning programs (themes): their database row and the files of their content folder. A
    /// theme's files lie in the Themes content folder, below the mandator's folder (named by its
    /// id), in the theme's folder (column "folderName").
    /// </summary>
    public class BOTheme : IThemeData, IThemeStructureData
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOTheme));

        /// <summary>
        /// Which entries of an imported course structure count for the learner's progress: the
        /// top-level entries too (All), or only the entries below them (ChildrenOnly).
        /// </summary>
        public enum TrackableHandling
        {
            None = 0,
            All = 1,
            ChildrenOnly = 2
        }

        /// <summary>
        /// A metadata value that an import stored for the theme: the value of the LOM element
        /// <paramref name="lomName"/> in the section <paramref name="section"/> of the manifest part
        /// <paramref name="manifestTag"/>; null where there is none.
        /// </summary>
        public static string GetLomMetadataByTheme(Guid themeId, string lomName, string manifestTag, string section)
        {
            using (var db = new DbAccess())
            {
                return db.ExecuteScalar("sp_GetLomMetadataByTheme", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@lomName", lomName),
                    new SqlParameter("@manifestTag", manifestTag),
                    new SqlParameter("@section", section)
                }) as string;
            }
        }

        /// <summary>
        /// Start files by which a theme brings its own viewer instead of being played by a WBT
        /// player, looked for in this order in the theme's folder.
        /// </summary>
        internal static readonly string[] ViewerFileNames = { "viewer.html", "viewer.htm" };

        /// <summary>
        /// The theme's row (folderName, player_id, themeWidth, themeHeight, ...), in the given
        /// version or the current one, or null where there is none.
        /// </summary>
        public static DataRow SelectByID(Guid themeId, int current_user_id, int? version = null)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id }
                };
                if (version.HasValue)
                    parameters.Add(new SqlParameter("@version", SqlDbType.Int) { Value = version.Value });
                int res = db.GetDataSetRows(out ds, "sp_GetTheme", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetTheme", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// The entries of the theme's course structure (identifier, title, ...), in their order;
        /// with onlyScos, only the entries that can be started.
        /// </summary>
        public static DataTable SelectStructure(Guid themeId, bool onlyScos)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetThemeStructure", new List<SqlParameter>
                {
                    new SqlParameter("@theme_id", themeId),
                    new SqlParameter("@onlyScos", onlyScos)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetThemeStructure", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }

        /// <summary>
        /// "theme title / entry title" for an entry of a theme; empty when the theme or the entry
        /// does not exist.
        /// </summary>
        public static string GetEntryDisplayPath(Guid themeId, string identifier, int current_user_id)
        {
            DataRow theme = SelectByID(themeId, current_user_id);
            if (theme == null)
                return string.Empty;
            foreach (DataRow entry in SelectStructure(themeId, false).Rows)
            {
                if (entry["identifier"].ToString() == identifier)
                    return theme["titleForLearners"] + " / " + entry["title"];
            }
            return string.Empty;
        }

        /// <summary>
        /// The address of the theme's own viewer when its folder holds one (see ViewerFileNames);
        /// false when the theme folders are not configured, the theme has no folder or no viewer.
        /// </summary>
        public static bool TryGetThemeViewerPathFromFile(Guid themeId, Uri requestUrl, string applicationPath, Mandator mandator, int current_user_id, out string themeUrl)
        {
            themeUrl = null;
            var themes = VeldabexConfiguration.ContentFolders == null ? null : VeldabexConfiguration.ContentFolders.Themes;
            if (themes == null || string.IsNullOrEmpty(themes.FilePath))
            {
                return false;
            }
            var folderName = DbUtil.GetColumnValue<string>(SelectByID(themeId, current_user_id), "folderName");
            if (string.IsNullOrWhiteSpace(folderName))
            {
                return false;
            }
            return TryGetViewerPath(themes.FilePath, themes.WebFolder, mandator.Id.ToString(), folderName, requestUrl, applicationPath, out themeUrl);
        }

        /// <summary>
        /// Looks for a viewer file in filePath\mandatorFolder\folderName and gives its address
        /// below webFolder: "//host/..." gets the request's scheme, "~/..." and relative folders
        /// are mapped below the application path, "/..." and full addresses stay as they are.
        /// </summary>
        internal static bool TryGetViewerPath(string filePath, string webFolder, string mandatorFolder, string folderName, Uri requestUrl, string applicationPath, out string themeUrl)
        {
            themeUrl = null;
            var parts = folderName.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            var folder = Path.Combine(new[] { filePath, mandatorFolder }.Concat(parts).ToArray());
            var viewerFile = Directory.Exists(folder) ? ViewerFileNames.FirstOrDefault(name => File.Exists(Path.Combine(folder, name))) : null;
            if (viewerFile == null)
            {
                return false;
            }

            var address = new[] { mandatorFolder }.Concat(parts).Concat(new[] { viewerFile })
                .Aggregate(webFolder ?? string.Empty, (path, part) => LinkBuilder.JoinPath(path, Uri.EscapeDataString(part)));
            if (address.StartsWith("//"))
            {
                themeUrl = requestUrl.Scheme + ":" + address;
            }
            else if (address.StartsWith("/") || address.Contains("://"))
            {
                themeUrl = address;
            }
            else
            {
                themeUrl = LinkBuilder.JoinPath(string.IsNullOrEmpty(applicationPath) ? "/" : applicationPath, address.TrimStart('~'));
            }
            log.DebugFormat("Theme folder '{0}' has its own viewer '{1}'", folder, themeUrl);
            return true;
        }

        /// <summary>
        /// The mandator's folder of the themes on disk: the Themes content folder's file path and
        /// the mandator's id below it.
        /// </summary>
        public static string GetMaterialFolderAsUnc(Guid mandatorId)
        {
            var themes = VeldabexConfiguration.ContentFolders == null ? null : VeldabexConfiguration.ContentFolders.Themes;
            return Path.Combine(themes == null ? string.Empty : themes.FilePath ?? string.Empty, mandatorId.ToString());
        }

        public Veldabex.Core.Result<Veldabex.Core.DTO.Theme> CreateTempVersion(Veldabex.Core.DTO.Theme theme)
        {
            var result = DbVersionData.CreateTempVersion("sp_CreateThemeTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = theme.Id },
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = theme.MandatorId },
                new SqlParameter("@folderName", SqlDbType.NVarChar) { Value = (object)theme.FolderName ?? DBNull.Value },
                new SqlParameter("@player_id", SqlDbType.NVarChar) { Value = (object)theme.PlayerId ?? DBNull.Value },
                new SqlParameter("@themeWidth", SqlDbType.Int) { Value = (object)theme.ThemeWidth ?? DBNull.Value },
                new SqlParameter("@themeHeight", SqlDbType.Int) { Value = (object)theme.ThemeHeight ?? DBNull.Value }
            }, theme.Version);
            if (result.Failure)
            {
                return Veldabex.Core.Result.Fail<Veldabex.Core.DTO.Theme>(result.Error);
            }
            theme.Version = result.Value;
            return Veldabex.Core.Result.Ok(theme);
        }

        bool IThemeData.RemoveTempVersion(Guid id, int version)
        {
            return DbVersionData.DeleteTempVersion(id, version, TableConstants.Themes, "id").Success;
        }

        /// <summary>
        /// The theme's item structure in the given version (the current one when version is null).
        /// </summary>
        public Veldabex.Core.DTO.ThemeStructure GetThemeStructure(Guid themeId, int? version)
        {
            using (IDbConnection connection = Database.CreateConnection())
            {
                connection.Open();
                var rows = connection.Query<Veldabex.Core.DTO.ThemeStructureRow>("sp_GetThemeStructure", new { theme_id = themeId, version },
                    null, true, Database.CommandTimeout, CommandType.StoredProcedure).ToList();
                var structureVersion = connection.ExecuteScalar<int?>("sp_GetThemeStructureVersion", new { theme_id = themeId, version },
                    null, Database.CommandTimeout, CommandType.StoredProcedure);
                return new Veldabex.Core.DTO.ThemeStructure { Theme_id = themeId, Version = structureVersion ?? 0, Rows = rows };
            }
        }

        /// <summary>
        /// Stages the structure of the given version as the theme's next structure version.
        /// </summary>
        public Veldabex.Core.Result<Veldabex.Core.DTO.ThemeStructure> CreateTempVersion(Veldabex.Core.DTO.ThemeStructure structure)
        {
            var result = DbVersionData.CreateTempVersion("sp_CreateThemeStructureTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier) { Value = structure.Theme_id }
            }, structure.Version);
            if (result.Failure)
            {
                return Veldabex.Core.Result.Fail<Veldabex.Core.DTO.ThemeStructure>(result.Error);
            }
            structure.Version = result.Value;
            return Veldabex.Core.Result.Ok(structure);
        }

        bool IThemeStructureData.RemoveTempVersion(Guid themeId, int version)
        {
            return DbVersionData.DeleteTempVersion(themeId, version, TableConstants.ThemeStructures, "theme_id").Success;
        }
    }
}
