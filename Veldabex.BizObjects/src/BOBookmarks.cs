/*
 * Wraps stored procedures that create, rename, reorder, delete and list a user's bookmarks. Each
 * static method builds its own SqlParameter list, opens a fresh DbAccess and closes it in a
 * finally block. No state is shared between calls, so the methods can be called in any order.
 * Results come back as the DataSet, DataTable or DataRow the procedure yields, or as nothing for
 * the commands.
 */
namespace Veldabex.BizObjects
{
	using System;
	using System.Data.SqlTypes;
	using Veldabex.DataAccess;
	using System.Data;
	using System.Data.SqlClient;
	using System.Collections.Generic;
	using log4net;

	public class BOBookmarks
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(BOBookmarks));

		public BOBookmarks()
		{
		}

		/// <summary>
		/// Returns true whenever Execute comes back without throwing. The outcome of the procedure
		/// is not inspected, and any exception from DbAccess propagates after the connection has
		/// been closed.
		/// </summary>
		public static bool New(int userId, Guid theme_id, string manifest_ref_id, string bookmarkName)
		{
			List<SqlParameter> parameter = new List<SqlParameter>();
			parameter.Add(new SqlParameter("@uidTheme", theme_id));
			parameter.Add(new SqlParameter("@sGUID_LU", manifest_ref_id));
			SqlParameter userIdParam = new SqlParameter("@intUserCn", SqlDbType.Int);
			userIdParam.Value = userId;
			parameter.Add(userIdParam);
			// A null name is still sent, as an NVarChar parameter with no value set, so the
			// procedure always receives @FriendlyName.
			parameter.Add(bookmarkName != null ? new SqlParameter("@FriendlyName", bookmarkName) : new SqlParameter("@FriendlyName", System.Data.SqlDbType.NVarChar));
            // db starts as null so the finally block can tell whether the DbAccess constructor
            // itself threw. Every method below repeats this pattern.
            DbAccess db = null;
            try
            {
				db = new DbAccess();
				db.Execute("sp_CreateBookmark", parameter);
			}
            finally
            {
				if (db != null) db.CloseConnection();
            }
			return true;
		}

		public static void DeleteBookmarkPhysical(Guid bookmark_id)
        {
			List<SqlParameter> parameter = new List<SqlParameter>();
			parameter.Add(new SqlParameter("@GUID_Bookmark", bookmark_id));

			DbAccess db = null;
			try
			{
				db = new DbAccess();
				db.Execute("sp_DeleteBookmarkPhysical", parameter);
			}
			finally
			{
				if (db != null) db.CloseConnection();
			}
		}

		public static void Rename(Guid bookmark_id, string title)
        {
			List<SqlParameter> parameter = new List<SqlParameter>();
			parameter.Add(new SqlParameter("@GUID_Bookmark", bookmark_id));
			parameter.Add(new SqlParameter("@BookmarkTitel", title));

			DbAccess db = null;
			try
			{
				db = new DbAccess();
				db.Execute("sp_ChangeBookmark", parameter);
			}
			finally
			{
				if (db != null) db.CloseConnection();
			}
		}

		public static DataSet Select(int userId)
		{
			List<SqlParameter> parameter = new List<SqlParameter>();
			SqlParameter userIdParam = new SqlParameter("@intUserCn", SqlDbType.Int);
			// A userId of zero or below leaves the typed Int parameter without a value, so
			// @intUserCn is sent unset instead of as a non-positive id. For example, Select(0) and
			// Select(-5) make the same call.
			if (userId > 0)
			{
				userIdParam.Value = userId;
			}
			parameter.Add(userIdParam);
			DbAccess db = null;
			try
			{
				db = new DbAccess();
				return db.GetDataSetRows("sp_GetBookmarks", parameter);
			}
			finally
			{
				if (db != null) db.CloseConnection();
			}
		}

		public static void Move(Guid bookmark_id, int direction)
        {
			List<SqlParameter> parameter = new List<SqlParameter>();
			parameter.Add(new SqlParameter("@bookmark_id", bookmark_id));
			var directionParameter = new SqlParameter("@direction", SqlDbType.Int);
			// The direction is passed through as a plain int; sp_MoveBookmark decides what each
			// value means.
			directionParameter.Value = direction;
			parameter.Add(directionParameter);
			DbAccess db = null;
			try
			{
				db = new DbAccess();
				db.Execute("sp_MoveBookmark", parameter);
			}
			finally
			{
				if (db != null) db.CloseConnection();

			}
		}

		public static DataRow Select(int userId, Guid theme_id)
		{
			List<SqlParameter> parameter = new List<SqlParameter>();
			SqlParameter userIdParam = new SqlParameter("@intUserCn", SqlDbType.Int);
			userIdParam.Value = userId;
			parameter.Add(userIdParam);
			parameter.Add(new SqlParameter("@theme_id", theme_id));
			DbAccess db = null;
			try
			{
				db = new DbAccess();
				DataSet result = db.GetDataSetRows("sp_GetBookmarkForUserAndTheme", parameter);
				// No data set, no table, or an empty first table all yield null. Callers therefore
				// get either the first matching row or null.
				if (result == null || result.Tables.Count == 0 || result.Tables[0].Rows.Count == 0)
                {
					return null;
                }

				return result.Tables[0].Rows[0];
			}
			finally
			{
				if (db != null) db.CloseConnection();
			}
		}

		public static DataTable SelectBookmarksByTheme(Guid mandator_id, int userId, Guid? theme_id)
		{
			List<SqlParameter> parameter = new List<SqlParameter>();
			parameter.Add(new SqlParameter("@mandator_id", mandator_id));
			SqlParameter userIdParam = new SqlParameter("@user_id", SqlDbType.Int);
			userIdParam.Value = userId;
			parameter.Add(userIdParam);
			// The theme filter is sent only for a non-null, non-empty Guid. Both null and
			// Guid.Empty call the procedure without @theme_id.
			if (theme_id.HasValue && theme_id != Guid.Empty)
			{
				parameter.Add(new SqlParameter("@theme_id", theme_id.Value));
			}
			DbAccess db = null;
			try
			{
				db = new DbAccess();
				var result = db.GetDataSetRows("sp_GetBookmarksByTheme", parameter);

				// An empty first table is reported as null rather than as an empty DataTable, so
				// callers must check for null.
				if (result.Tables[0].Rows.Count == 0)
					return null;      
                
				return result.Tables[0];
			}
			finally
			{
				if (db != null) db.CloseConnection();
			}
		}
    }
}
