/*
 * Wraps the stored procedures that read, create, rename, reorder, tag and delete categories, and
 * hands their results back as ADO.NET DataTables, DataRows, Guids or return codes. Every database
 * method follows one pattern: it builds a list of SqlParameters, opens a fresh DbAccess, runs one
 * procedure, and closes the connection in a finally block, so no connection outlives a call. A
 * non-zero return code usually becomes a DatabaseException naming the procedure. Two exceptions to
 * that are DeleteLibraryTagPhysical, which returns the code, and the Execute-based methods, which
 * do not check one. The overloads funnel into one full-argument method per operation. Sentinel
 * inputs (Guid.Empty, negative ints, null or empty strings) become parameters that carry no value
 * or are left out entirely.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
	public class BOCategories
	{

        /// <summary>
        /// String constants for column names, gathered in one place so callers can index result
        /// rows without repeating literals; nothing in this class reads them itself.
        /// </summary>
        public static class Columns
        {
            public static readonly string CategoryId = "category_id";
            public static readonly string SortOrder = "sortOrder";
            public static readonly string CategoryTitle = "categoryTitle";
            public static readonly string MandatorId = "mandator_id";
            public static readonly string MandatorName = "mandatorName";
            public static readonly string Title = "title";
            public static readonly string FallbackTitle = "fallbackTitle";
            public static readonly string ModifiedBy = "modifiedBy";
            public static readonly string Modified = "modified";
            public static readonly string ChildrenAllowed = "childrenAllowed";
            public static readonly string LibraryRefCount = "libraryref_count";
            public static readonly string TooltipField = "toolTipField";
            public static readonly string IsReadOnlyInternal = "isReadOnlyInternal";
            public static readonly string AllLanguagesAvailable = "allLanguagesAvailable";
            public static readonly string DirectChildCount = "directChildCount";
            public static readonly string Quantity = "quantity";
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOCategories));

        [Serializable]
        public enum CategoryType
        {
            None = 0,
            Library = 1,
            Documents = 2,
            FAQ = 4,
            Links = 5,
            Rooms = 6,
            Media = 7
        }

        [Serializable]
        public enum CategoryContentType
        {
            Topic = 0,
            Media = 1,
            Keyword = 2,
            LinkTopic = 3
        }

        /// <summary>
        /// Builds an in-memory lookup table with one row per CategoryContentType member, for
        /// example (Topic, "Topic") up to (LinkTopic, "LinkTopic"), four rows in all; no database
        /// call is made.
        /// </summary>
        public static DataTable GetTypes() {
            var t = new DataTable("tblCategoryContentType");

            // The id column is typed as the enum itself, so consumers read back
            // CategoryContentType values rather than plain ints.
            t.Columns.Add("id", typeof(CategoryContentType));
            t.Columns.Add("name", typeof(string));

            foreach (CategoryContentType type in Enum.GetValues(typeof(CategoryContentType))) {
                t.Rows.Add(type, type.ToString());
            }

            return t;
        }

        /// <summary>
        /// Convenience form with no user, dependent category, search text or non-empty filter; -1,
        /// Guid.Empty and null are the sentinels that the full overload turns into valueless
        /// parameters.
        /// </summary>
        public static DataTable Select(CategoryType categoryType, CategoryContentType categoryContentType, int language_id, Guid mandator_id)
        {
            return Select(categoryType, categoryContentType, language_id, mandator_id, -1, Guid.Empty, null, false);
        }

        /// <summary>
        /// Runs sp_GetLibraryTag for one category type, content type and language, and returns its
        /// first result table. Each optional input that holds its sentinel value is sent as a typed
        /// parameter with no value set.
        /// </summary>
        public static DataTable Select(CategoryType categoryType, CategoryContentType categoryContentType, int language_id, Guid mandator_id, int userId, Guid dependendcategory_id, string searchstring, bool notempty)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@language_id", language_id));
            pList.Add(mandator_id.Equals(Guid.Empty)
                      ? new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@mandator_id", mandator_id));
            // Any negative userId, not only -1, counts as "no user".
            pList.Add(userId < 0
                      ? new SqlParameter("@intUserCn", SqlDbType.Int)
                      : new SqlParameter("@intUserCn", userId));
            pList.Add(dependendcategory_id.Equals(Guid.Empty)
                      ? new SqlParameter("@dependendcategory_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@dependendcategory_id", dependendcategory_id));
            // A null search string and an empty one are treated alike.
            pList.Add(searchstring == null || searchstring.Equals(String.Empty)
                      ? new SqlParameter("@searchstring", SqlDbType.NVarChar)
                      : new SqlParameter("@searchstring", searchstring));
            // The flag travels as an int, 1 or 0, not as a bool.
            pList.Add(new SqlParameter("@notempty", notempty ? 1 : 0));

            // Hole die Kategorien zur gesetzten Sprache
            DbAccess dbAccess = new DbAccess();
            // ds is read after the finally block, so it is only used when GetDataSetRows returned
            // 0; any other code throws before the return is reached.
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetLibraryTag", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetLibraryTag", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return ds.Tables[0];
        }



        public static DataTable Select(Mandator mandator, bool multimandator, CategoryType categoryType, CategoryContentType categoryContentType, int language_id, Guid parent_id, string sortColumn, string sortOrder, string titleFilter, string modifiedByFilter, int? top_x, int cursor_pos, ref int maxRecordsInDatabase)
        {
            List<SqlParameter> pList = new List<SqlParameter>();
            // p is kept in a local because its Value is read back after the procedure has run; the
            // list alone would not give easy access to it.
            var p = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase);
            p.Direction = ParameterDirection.InputOutput;
            pList.Add(p);
            if (!multimandator)
            {
                pList.Add(new SqlParameter("@mandator_id", mandator.Id));
            }
            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            // Unlike New, which sends an empty parent as a valueless parameter, this overload
            // leaves @parent_id out altogether when it is Guid.Empty.
            if (!parent_id.Equals(Guid.Empty))
            {
                pList.Add(new SqlParameter("@parent_id", parent_id));
            }
            pList.Add(new SqlParameter("@language_id", language_id));
            if (!String.IsNullOrEmpty(sortColumn))
            {
                pList.Add(new SqlParameter("@sortColumn", sortColumn.ToLower()));
            }
            if (!String.IsNullOrEmpty(sortOrder))
            {
                // Only a case-insensitive "asc" maps to 0; any other non-empty text, for example
                // "DESC" or "up", maps to 1.
                pList.Add(new SqlParameter("@sortOrder", sortOrder.ToLower().Equals("asc") ? 0 : 1));
            }
            if (!String.IsNullOrEmpty(titleFilter))
            {
                pList.Add(new SqlParameter("@titleFilter", titleFilter));
            }
            if (!String.IsNullOrEmpty(modifiedByFilter))
            {
                pList.Add(new SqlParameter("@modifiedByFilter", modifiedByFilter));
            }
            // Both null and -1 mean "no page size", so @recordsPerPage is left out. Any other
            // value, including 0, is sent.
            if (top_x != null && top_x != -1)
            {
                pList.Add(new SqlParameter("@recordsPerPage", top_x));
            }
            pList.Add(new SqlParameter("@cursorPos", cursor_pos));
            // @mandatorLanguages is only sent when the mandator has two or more languages, and it
            // carries the count, not the languages themselves.
            if (mandator != null && mandator.Languages != null && mandator.Languages.Length > 1)
            {
                pList.Add(new SqlParameter("@mandatorLanguages", mandator.Languages.Length));
            }

            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();
                DataSet ds = null;
                // The ref value is reset before the call, so if the procedure fails or returns no
                // tables the caller sees 0 rather than its old count.
                maxRecordsInDatabase = 0;
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetLibraryTags", pList);
                if (rc != 0)
                {
                    throw new Exception($"sp_GetLibraryTags returned {rc}");
                }
                // No result table yields null, and in that case the output count is not read and
                // stays 0.
                if (ds.Tables.Count == 0) return null;
                // The cast assumes the procedure set @recordsInDatabase to an int; the value is
                // only read once the call has succeeded.
                maxRecordsInDatabase = (int)p.Value;

                return ds.Tables[0];
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Runs sp_getHirarchicalLibraryTag for one mandator, with no language or parent filter,
        /// and returns the first result table.
        /// </summary>
        public static DataTable SelectLibraryTexts(CategoryType categoryType, CategoryContentType categoryContentType, Guid mandator_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@mandator_id", (Guid)mandator_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_getHirarchicalLibraryTag", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_getHirarchicalLibraryTag", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Creates a top-level category with a procedure-chosen id and sort order 0.
        /// </summary>
        public static Guid New(CategoryType categoryType, CategoryContentType categoryContentType, Guid mandator_id, int current_user_id)
        {
            return New(Guid.Empty, categoryType, categoryContentType, mandator_id, Guid.Empty, current_user_id);
        }

        /// <summary>
        /// Same as above but under parent_id; all these overloads end in the seven-argument New.
        /// </summary>
        public static Guid New(CategoryType categoryType, CategoryContentType categoryContentType, Guid mandator_id, Guid parent_id, int current_user_id)
        {
            return New(Guid.Empty, categoryType, categoryContentType, mandator_id, parent_id, current_user_id);
        }

        /// <summary>
        /// Supplies sortOrder 0 to the full overload.
        /// </summary>
        public static Guid New(Guid id, CategoryType categoryType, CategoryContentType categoryContentType, Guid mandator_id, Guid parent_id, int current_user_id)
        {
            return New(id, categoryType, categoryContentType, mandator_id, parent_id, 0, current_user_id);
        }


        /// <summary>
        /// Creates a category through sp_CreateGeneralCategory and returns the id taken from the
        /// NewID column of the first result row. A Guid.Empty id or parent is sent as a valueless
        /// parameter, so the caller's id is only passed on when one is given.
        /// </summary>
        public static Guid New(Guid id, CategoryType categoryType, CategoryContentType categoryContentType, Guid mandator_id, Guid parent_id, int sortOrder, int current_user_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(id.Equals(Guid.Empty)
                      ? new SqlParameter("@id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@id", id));
            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            pList.Add(new SqlParameter("@mandator_id", mandator_id));
            pList.Add(parent_id.Equals(Guid.Empty)
                      ? new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@parent_id", parent_id));
            pList.Add(new SqlParameter("@sortorder", sortOrder));
            pList.Add(new SqlParameter("@current_user_id", current_user_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_CreateGeneralCategory", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_CreateGeneralCategory", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            // The Guid is built from the column's string form, so any value whose ToString is a
            // valid Guid text works. A result with no rows would throw here, after the connection
            // is already closed.
            return new Guid(ds.Tables[0].Rows[0]["NewID"].ToString());
        }

        /// <summary>
        /// Creates a category through sp_CreateLibraryTagAutoSort. Unlike New, no id can be
        /// supplied, and an empty parent_id is left out rather than sent with no value; the new id
        /// is read from NewID in the same way.
        /// </summary>
        public static Guid NewIdAutoSort(CategoryType categoryType, CategoryContentType categoryContentType, Guid mandator_id, Guid parent_id, int sortOrder, int current_user_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            pList.Add(new SqlParameter("@mandator_id", mandator_id));
            if (!parent_id.Equals(Guid.Empty))
            {
                pList.Add(new SqlParameter("@parent_id", parent_id));
            }
            pList.Add(new SqlParameter("@sortorder", sortOrder));
            pList.Add(new SqlParameter("@current_user_id", current_user_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_CreateLibraryTagAutoSort", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_CreateLibraryTagAutoSort", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return new Guid(ds.Tables[0].Rows[0]["NewID"].ToString());
        }

        /// <summary>
        /// Shorthand for a physical delete with delRefs 0.
        /// </summary>
        public static int Delete(Guid id)
        {
            return DeleteLibraryTagPhysical(id, 0);
        }

        /// <summary>
        /// Deletes a category with sp_DeleteLibraryTagPhysical. Unlike the other methods here, a
        /// non-zero return code is handed back to the caller instead of being thrown, so callers
        /// must check it themselves.
        /// </summary>
        public static int DeleteLibraryTagPhysical(Guid id, int delRefs)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@id", id));
            // @internalCall is always sent as 0 from this class; delRefs goes through unchanged as
            // @delLLTagRef.
            pList.Add(new SqlParameter("@internalCall", SqlDbType.Int) { Value = 0 });
            pList.Add(new SqlParameter("@delLLTagRef", delRefs));

            DbAccess dbAccess = new DbAccess();
            DataSet ds;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_DeleteLibraryTagPhysical", pList);
                return rc;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Sets a category's title for one language through sp_SetGeneralCategoryName and records
        /// current_user_id.
        /// </summary>
        public static void SetCategoryName(Guid id, string name, int language_id, int current_user_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@id", id));
            // A null or empty name leaves @name out of the call entirely, rather than sending an
            // empty string.
            if (!String.IsNullOrEmpty(name))
            {
                pList.Add(new SqlParameter("@name", name));
            }
            pList.Add(new SqlParameter("@language_id", language_id));
            pList.Add(new SqlParameter("@current_user_id", current_user_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_SetGeneralCategoryName", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_SetGeneralCategoryName", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the categories linked to one library item through sp_GetTagsForLibraryItem. A
        /// null library_id and a Guid.Empty mandator_id are both sent as valueless parameters.
        /// </summary>
        public static DataTable SelectByLibraryId(CategoryType categoryType, CategoryContentType categoryContentType, Guid? library_id, int language_id, Guid mandator_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(library_id.HasValue
                      ? new SqlParameter("@library_id", library_id.Value)
                      : new SqlParameter("@library_id", SqlDbType.UniqueIdentifier));
            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            pList.Add(new SqlParameter("@language_id", language_id));
            pList.Add(mandator_id.Equals(Guid.Empty)
                      ? new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@mandator_id", mandator_id));
            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetTagsForLibraryItem", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetTagsForLibraryItem", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Looks up a single category in one language. It returns the first row of the first table,
        /// or null when the procedure returns no table or no rows.
        /// </summary>
        public static DataRow SelectById(Guid category_id, int language_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@category_id", category_id));
            pList.Add(new SqlParameter("@language_id", language_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetGeneralCategory", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetGeneralCategory", rc);
                }

                if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    // Returning from inside try still runs the finally, so the connection is
                    // closed. The row stays readable because DataSet contents are held in memory
                    // and not tied to the open connection.
                    return ds.Tables[0].Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Returns the result of sp_GetLibraryCategoryString for one category and language; an
        /// empty id is sent without a value.
        /// </summary>
        public static DataTable SelectCategoryPath(Guid librarycategory_id, int language_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(librarycategory_id.Equals(Guid.Empty)
                      ? new SqlParameter("@librarycategory_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@librarycategory_id", librarycategory_id));
            pList.Add(new SqlParameter("@language_id", language_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetLibraryCategoryString", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetLibraryCategoryString", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // Null is only returned when GetDataSetRows succeeds yet leaves ds null. A non-zero
            // code has already thrown before this check is reached.
            if (ds != null)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// Lists the categories under one parent through sp_GetLibraryTagsByParent; an empty
        /// parent_id is sent without a value. mandator_id is always sent as given, even when it is
        /// Guid.Empty.
        /// </summary>
        public static DataTable SelectByParentId(CategoryType categoryType, CategoryContentType categoryContentType, Guid parent_id, int language_id, Guid mandator_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            pList.Add(parent_id.Equals(Guid.Empty)
                      ? new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@parent_id", parent_id));
            pList.Add(new SqlParameter("@language_id", language_id));
            pList.Add(new SqlParameter("@mandator_id", mandator_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds = null;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetLibraryTagsByParent", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_GetLibraryTagsByParent", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            if (ds != null)
            {
                return ds.Tables[0];
            }
            return null;
        }

        /// <summary>
        /// Asks sp_ReorderCategories to place the listed categories at newIndex within the given
        /// parent, mandator and type. The call goes through Execute, so no return code is checked
        /// here and only exceptions from DbAccess surface.
        /// </summary>
        public static void ReorderCategories(List<Guid> categories, CategoryType categoryType, CategoryContentType categoryContentType, Guid parent_id, Guid mandator_id, int newIndex, int current_user_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            // The list is converted by DbUtil.Param rather than by a plain SqlParameter.
            pList.Add(DbUtil.Param("@categories", categories));
            pList.Add(new SqlParameter("@mandator_id", mandator_id));
            pList.Add(new SqlParameter("@categoryType_id", (int)categoryType));
            pList.Add(new SqlParameter("@categoryContentType_id", (int)categoryContentType));
            if (!parent_id.Equals(Guid.Empty))
            {
                pList.Add(new SqlParameter("@parent_id", parent_id));
            }
            pList.Add(new SqlParameter("@sortIndex", newIndex));
            pList.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });

            DbAccess dbAccess = null;
            try
            {
                // DbAccess is created inside try, and the null check in finally covers the case
                // where the constructor itself throws.
                dbAccess = new DbAccess();
                dbAccess.Execute("sp_ReorderCategories", pList);
            }
            finally {
                if (dbAccess != null) {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Moves the given categories to page pageIndex of a listing that is defined by mandator,
        /// library type, content type, the two filters, page size and optional parent, via
        /// sp_MoveCategoriesToPage.
        /// </summary>
        public static void MoveToPage(
            List<Guid> items,
            Guid mandatorId,
            BOLibrary.LibraryType libraryType,
            CategoryContentType categoryContentType,
            string titleFilter,
            string modifiedByFilter,
            int pageIndex,
            int pageSize,
            Guid? parentId = null) {

            // A null list throws before any database work, while an empty list returns quietly
            // without opening a connection.
            if (items == null) {
                throw new ArgumentNullException(nameof(items));
            }

            if (items.Count == 0) {
                // nothing to do, no items to move
                return;
            }

            var pList = new List<SqlParameter> { DbUtil.Param("@items", items) };
            pList.Add(new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId });
            pList.Add(new SqlParameter("@libraryType_id", SqlDbType.Int) { Value = (int)libraryType });
            // The content type is sent under the name @libraryTagType_id, while libraryType fills
            // @libraryType_id; the two enums come from different types.
            pList.Add(new SqlParameter("@libraryTagType_id", SqlDbType.Int) { Value = (int)categoryContentType });
            // A missing parent and Guid.Empty both give the parameter a null Value.
            pList.Add(new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier) { Value = (!parentId.HasValue || parentId.Value == Guid.Empty) ? null : parentId });
            // Filters are declared as NVarChar(256) and passed as given, including null.
            pList.Add(new SqlParameter("@titleFilter", SqlDbType.NVarChar, 256) { Value = titleFilter });
            pList.Add(new SqlParameter("@modifiedByFilter", SqlDbType.NVarChar, 256) { Value = modifiedByFilter });
            pList.Add(new SqlParameter("@pageIndex", SqlDbType.Int) { Value = pageIndex });
            pList.Add(new SqlParameter("@pageSize", SqlDbType.Int) { Value = pageSize });

            // The using block disposes DbAccess, which releases it here instead of an explicit
            // CloseConnection call.
            using (var dbAccess = new DbAccess()) {
                dbAccess.Execute("sp_MoveCategoriesToPage", pList);
            }
        }

        /// <summary>
        /// Swaps or sets two sort numbers as two separate procedure calls, each on its own
        /// connection. If the second call throws, the first change has already been applied.
        /// </summary>
        public static void UpdateSortOrder(string changedID, int changedSortNbr, string tochangeID, int tochangeSortNbr, int current_user_id)
        {
            UpdateSingleSortOrder(changedID, changedSortNbr, current_user_id);
            UpdateSingleSortOrder(tochangeID, tochangeSortNbr, current_user_id);
        }

        /// <summary>
        /// Sets one category's sort number through sp_LibraryTagUpdSortNbr. The id is passed as a
        /// string, and the procedure receives it as given.
        /// </summary>
        public static void UpdateSingleSortOrder(string changedID, int changedSortNbr, int current_user_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@changedID", changedID));
            pList.Add(new SqlParameter("@changedSortNbr", changedSortNbr));
            pList.Add(new SqlParameter("@current_user_id", current_user_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_LibraryTagUpdSortNbr", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_LibraryTagUpdSortNbr", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Calls sp_ApplyTagToLibrary for a library item with neither a category nor a content type
        /// given.
        /// </summary>
        public static void ApplyTagToLibrary(Guid library_id)
        {
            ApplyTagToLibrary(library_id, Guid.Empty, -1);
        }

        /// <summary>
        /// Restricts the call to one content type; the category stays unset.
        /// </summary>
        public static void ApplyTagToLibrary(Guid library_id, CategoryContentType categoryContentType_id)
        {
            ApplyTagToLibrary(library_id, Guid.Empty, (int)categoryContentType_id);
        }

        /// <summary>
        /// Names one category; the content type stays unset through the -1 sentinel.
        /// </summary>
        public static void ApplyTagToLibrary(Guid library_id, Guid category_id)
        {
            ApplyTagToLibrary(library_id, category_id, -1);
        }

        /// <summary>
        /// Shared body of the overloads. A Guid.Empty category and any negative content type are
        /// sent as typed parameters with no value set, so only the values the caller supplied carry
        /// data.
        /// </summary>
        private static void ApplyTagToLibrary(Guid library_id, Guid category_id, int categoryContentType_id)
        {
            List<SqlParameter> pList = new List<SqlParameter>();

            pList.Add(new SqlParameter("@library_id", library_id));
            pList.Add(category_id.Equals(Guid.Empty)
                      ? new SqlParameter("@category_id", SqlDbType.UniqueIdentifier)
                      : new SqlParameter("@category_id", category_id));
            pList.Add(categoryContentType_id < 0
                      ? new SqlParameter("@categoryContentType_id", SqlDbType.Int)
                      : new SqlParameter("@categoryContentType_id", categoryContentType_id));

            DbAccess dbAccess = new DbAccess();
            DataSet ds;
            try
            {
                int rc = dbAccess.GetDataSetRows(out ds, "sp_ApplyTagToLibrary", pList);
                if (rc != 0)
                {
                    throw new DatabaseException("sp_ApplyTagToLibrary", rc);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// loads all categories for link browser step 1
        /// </summary>
        public static DataTable SelectLinkCategories(Guid mandatorId, int languageId, int? fallbackLanguageId,
                                                    bool onlyNotEmpty) {
            var pList = new List<SqlParameter>();
            pList.Add(new SqlParameter("@mandator_id", mandatorId));
            pList.Add(new SqlParameter("@language_id", languageId));
            // The nullable fallback language is passed straight through, so a null here becomes a
            // parameter whose Value is null.
            pList.Add(new SqlParameter("@fallbackLanguage_id", fallbackLanguageId));
            // The flag travels as an int, 1 or 0.
            pList.Add(new SqlParameter("@only_not_empty", onlyNotEmpty ? 1 : 0));

            DbAccess dbAccess = null;
            try {
                dbAccess = new DbAccess();
                DataSet ds = null;
                int rc = dbAccess.GetDataSetRows(out ds, "sp_GetLibraryTagsForLinks", pList);
                if (rc != 0) {
                    throw new Exception($"sp_GetLibraryTagsForLinks returned {rc}");
                }
                // No result table yields null. A non-zero code throws a plain Exception, not
                // DatabaseException as most other methods do.
                if (ds.Tables.Count == 0) return null;

                return ds.Tables[0];
            }
            finally {
                // The null-conditional call covers a DbAccess constructor that threw before
                // dbAccess was assigned.
                dbAccess?.CloseConnection();
            }
        }

    }
}
