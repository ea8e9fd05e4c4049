/*
 * Wraps the stored procedures behind data exchange areas, a tree of areas that hold files, are
 * assigned to target groups and send notification mails to subscribers. Each method that reaches
 * the database builds its own DbAccess and a fresh list of SqlParameters, runs one procedure or
 * function, and closes the connection in a finally block, so no connection or state is shared
 * between calls. New and Update first write the area through a procedure and only then save a
 * matching item record through BOItems. File storage is handed on to BOFiles, and the paging reads
 * return the total row count through a ref argument filled from an output parameter. The link
 * builders produce HTML anchors, which QueueNotificationMails places into the mail context for
 * each subscriber.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Represent an area of the data exchange section tree.
    /// </summary>
    public sealed class BODataExchangeAreas
    {
        /// <summary>
        /// Sort choice for GetFilesForUser, sent to the procedure as its int value; by C# default
        /// numbering CreatedDate_ASC is 0 and CreatedDate_DESC is 1, so reordering or inserting
        /// members changes what the procedure receives.
        /// </summary>
        public enum FilesSortOrderType
        {
            CreatedDate_ASC,
            CreatedDate_DESC
        }

        /// <summary>
        /// Groups column name strings under one nested class; they are plain static fields, neither
        /// const nor readonly, so their values are read at run time.
        /// </summary>
        public static class Columns
        {
            public static string TargetGroups = "targetGroups";
            public static string FirstTwoTargetGroups = "firstTwoTargetGroups";
        }

        /// <summary>
        /// Written to only by New and Update, which log a caught exception at Info level with its
        /// stack trace and then return a failure value instead of rethrowing.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOForums));

        /// <summary>
        /// Create a new area.
        /// </summary>
        /// <param name="mandator_id">The mandator ID.</param>
        /// <param name="parent_id">The parent ID.</param>
        /// <param name="title">The title.</param>
        /// <param name="language_id">The language ID.</param>
        /// <param name="titleForLearners">The title for learners.</param>
        /// <param name="enableLearnerUpload">Enable the learner function for upload documents.</param>
        /// <returns>The ID of the new generated area.</returns>
        /// <remarks>Passing Guid.Emtpy as value for the paramater parent_id will create a root area.</remarks>
        public static Guid New(Guid mandator_id, Guid parent_id, string title, int language_id, 
            string titleForLearners, bool enableLearnerUpload, BODependencies.DependencyTypeId dependencyType_id, int? currentUserId, string tag = null, bool isLinkGenerated = false)
        {
            List<SqlParameter> parameter;

            // Mandatory inputs go first; the optional parent and user parameters are appended
            // below only when they carry a value, so the procedure sees them as absent otherwise.
            parameter = new List<SqlParameter>
                            {
                                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
                                new SqlParameter("@enableLearnerUpload", SqlDbType.Bit) { Value = enableLearnerUpload },
                                new SqlParameter("@dependencyType_id", SqlDbType.Int) { Value = (int)dependencyType_id }
                            };

            // Guid.Empty means no @parent_id is sent at all, which per the remarks makes the new
            // area a root area.
            if (!parent_id.Equals(Guid.Empty))
            {
                parameter.Add(new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier) { Value = parent_id });
            }

            // A null user leaves @current_user_id out of the call rather than sending a database
            // null.
            if (currentUserId != null)
            {
                parameter.Add(
                    new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            }

            // OUTPUT PARAMETER
            SqlParameter areaIdOutPar =
                new SqlParameter("@area_id_out", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output };

            // The new area's ID is produced by the procedure and read back from this output
            // parameter after execution.
            parameter.Add(areaIdOutPar);

            DbAccess db = new DbAccess();
            try
            {
                // Only a return value of 0 counts as success; any other value skips the item save
                // and falls through to the final Guid.Empty.
                if (db.Execute("sp_CreateDataExchangeArea", parameter) == 0)
                {
                    // The output value is cast straight to Guid, so if the procedure left it unset
                    // the cast throws, the exception is logged below and Guid.Empty is returned.
                    Guid areaId = (Guid)areaIdOutPar.Value;

                    // Historize Update

                    Veldabex.Core.DTO.Item item = new Veldabex.Core.DTO.Item()
                    {
                        Id = areaId,
                        ItemTypeId = (int)ItemType.DataExchange,
                        IsExternal = 0,
                        LearningTypeId = null,
                        LearningContent = null,
                        CertificateId = null,
                        IsAvailableForLearners = 1,
                        IsVisibleInEducationCard = 1,
                        Title = title,
                        LanguageId = language_id,
                        TitleForLearners = titleForLearners,
                        Tag = tag,
                        Description = null,
                        EducationTime = 0,
                        CanRescore = 0,
                        CanRescoreAfterExpiration = 0,
                        Override2ndAlertSpanWeeks = 0,
                        OverrideAlertSpanMonths = 0,
                        OverrideInitialMonths = 0,
                        OverrideSpanMonths = 0,
                        RequalificationPeriodType = 0,
                        RequalificationSpanMonths = 0,
                        IsLinkGenerated = isLinkGenerated
                    };

                    // The area row already exists when this runs; if SaveItem throws, the area
                    // stays created while this method logs the exception and returns Guid.Empty to
                    // the caller.
                    BOItems.SaveItem(currentUserId, mandator_id, areaId, item);

                    // Returning inside try still runs the finally block, so the connection is
                    // closed on the success path as well.
                    return areaId;
                }
            }
            catch (Exception ex)
            {
                // Any exception from the procedure call, the cast or SaveItem ends here and is not
                // rethrown; callers only see Guid.Empty.
                log.Info(ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                db.CloseConnection();
            }

            // Reached on a nonzero procedure result or after a logged exception.
            return Guid.Empty;
        }

        /// <summary>
        /// Update an area.
        /// </summary>
        /// <param name="area_id">The ID of the area that is to be changed.</param>
        /// <param name="parent_id">The parent ID.</param>
        /// <param name="title">The title.</param>
        /// <param name="language_id">The language ID.</param>
        /// <param name="titleForLearners">The title for learners.</param>
        /// <param name="enableUploadForLearner">Enable the learners option for upload.</param>
        /// <remarks>You cannot make an area a child of itself. An exception will be thrown if the passed parent_id is the same value as not indicates.</remarks>
        public static bool Update(Guid area_id, Guid? parent_id, string title, int language_id,
            string titleForLearners, bool enableUploadForLearner, Guid mandator_id, int? currentUserId, string tag = null, bool isLinkGenerated = false)
        {
            //bail if no id was specified
            if (area_id.Equals(Guid.Empty))
            {
                // An empty ID is rejected before any database work, with no exception and no
                // logging.
                return false;
            }

            //don't allow the area beeing made its own child
            if(parent_id != null && parent_id.Equals(area_id))
            {
                // Thrown before the try block, so this exception reaches the caller unlogged,
                // unlike database errors which are swallowed below.
                throw new Exception("Illegal function call. An Area cannot be its own parent");
            }

            List<SqlParameter> parameter;

            // The title, language and tag are not sent to the procedure; they only go into the
            // item record saved after it.
            parameter = new List<SqlParameter> {
                new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) { Value = area_id },
                new SqlParameter("@enableLearnerUpload", SqlDbType.Bit) { Value = enableUploadForLearner }
            };

            // Both null and Guid.Empty leave @parent_id out, so an Update call cannot pass an
            // explicit parent value of empty through this parameter.
            if (parent_id != null && !parent_id.Equals(Guid.Empty))
            {
                parameter.Add(
                    new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier) { Value = parent_id });
            }

            // As in New, a null user omits the parameter instead of sending a database null.
            if (currentUserId != null) {
                parameter.Add(
                    new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            }

            // Connection is closed in finally on every path, including the early return of false
            // on a nonzero procedure result.
            DbAccess db = new DbAccess();
            try
            {
                // The item record is saved only when the procedure returns 0.
                if (db.Execute("sp_ChangeDataExchangeArea", parameter) != 0)
                {
                    return false;
                }

                // Historize Update

                Veldabex.Core.DTO.Item item = new Veldabex.Core.DTO.Item()
                {
                    Id = area_id,
                    ItemTypeId = (int)ItemType.DataExchange,
                    IsExternal = 0,
                    LearningTypeId = null,
                    LearningContent = null,
                    IsAvailableForLearners = 1,
                    IsVisibleInEducationCard = 1,
                    LanguageId = language_id,
                    Title = title,
                    TitleForLearners = titleForLearners,
                    Tag = tag,
                    Description = null,
                    EducationTime = 0,
                    CanRescore = 0,
                    CanRescoreAfterExpiration = 0,
                    Override2ndAlertSpanWeeks = 0,
                    OverrideAlertSpanMonths = 0,
                    OverrideInitialMonths = 0,
                    OverrideSpanMonths = 0,
                    RequalificationPeriodType = 0,
                    RequalificationSpanMonths = 0,
                    IsLinkGenerated = isLinkGenerated
                };

                // Item fields match those written by New except that CertificateId is not assigned
                // here; the item is saved under area_id for the given mandator.
                BOItems.SaveItem(currentUserId, mandator_id, area_id, item);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the procedure or from SaveItem are logged and turned into a
                // false result.
                log.Info(ex.Message + " " + ex.StackTrace);
            }
            finally
            {
                db.CloseConnection();
            }
            return false;
        }

        /// <summary>
        /// Selects an area by ID.
        /// </summary>
        /// <param name="area_id">Area ID.</param>
        /// <returns>The selected DataRow.</returns>
        public static DataRow Select(Guid area_id)
        {
            List<SqlParameter> parameter;

            parameter = new List<SqlParameter>
                            {
                                new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) {Value = area_id}
                            };

            // Unlike New and Update this method has no catch, so a DatabaseException or any other
            // error reaches the caller after the connection is closed.
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet ds;
                // The out overload returns a status code next to the DataSet; only 0 is accepted
                // as success.
                int iRet = dbAccess.GetDataSetRows(out ds, "sp_GetDataExchangeArea", parameter);
                if (iRet != 0)
                {
                    // A nonzero status becomes a DatabaseException carrying the procedure name and
                    // that code.
                    throw new DatabaseException("Error reading messages ", "sp_GetDataExchangeArea", iRet);
                }
                // Only the first row is returned; any further rows from the procedure are ignored.
                if (ds.Tables[0].Rows != null && ds.Tables[0].Rows.Count > 0)
                {
                    return ds.Tables[0].Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // Null signals that no area with this ID was found.
            return null;
        }

        /// <summary>
        /// Selects all areas for a mandator.
        /// </summary>
        /// <param name="mandator_id">The ID of the mandator.</param>
        /// <returns>A DataTable with the selected areas</returns>
        public static DataTable SelectAll(Guid mandator_id, AppUser currentUser, string search_filter, string search_text, DataExchangeSortSpec sortOrder, int cursorPos, int? recordsPerPage, ref int maxRecordsInDatabase, BODependencies.DependencyTypeId dependencyType_id, 
            string globalSearch = null, int? targetGroupId = null)
        {
            DbAccess db = new DbAccess();

            // Parameters are built in one list; search text and global search are both passed
            // through DbUtil.WildcardSearch with three true flags before being sent.
            List<SqlParameter> parameter = new List<SqlParameter>
                                   {
                                       new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) {Value = mandator_id},
                                       currentUser.HasFunction(Function.PFUSelection)
                                            ? new SqlParameter("@tgm_user_id", SqlDbType.Int)
                                            : new SqlParameter("@tgm_user_id", currentUser.UserId),
                                       new SqlParameter("@search_filter", SqlDbType.NVarChar, 64) {Value = search_filter},
                                       new SqlParameter("@search_text", SqlDbType.NVarChar, 255)
                                           {Value = DbUtil.WildcardSearch(search_text, true, true, true)},
                                       new SqlParameter("@dependencyType_id", SqlDbType.Int) { Value = (int)dependencyType_id },
                                       new SqlParameter("@sortOrder", SqlDbType.Int) { Value = (int)sortOrder },
                                       new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursorPos },
                                       new SqlParameter("@globalSearch", SqlDbType.NVarChar, 255) {Value = DbUtil.WildcardSearch(globalSearch, true, true, true)},
                                       new SqlParameter("@targetGroupId", SqlDbType.Int) {Value = targetGroupId}, 
                                   };

            // A null or -1 page size leaves @recordsPerPage out of the call, so paging is left to
            // the procedure's own handling of a missing value.
            if (recordsPerPage != null && recordsPerPage != -1)
            {
                parameter.Add(
                    new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = recordsPerPage });
            }

            //need to get bach the # records in the database
            SqlParameter recordsInDatabasePar = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            recordsInDatabasePar.Direction = ParameterDirection.Output;
            parameter.Add(recordsInDatabasePar);

            DataSet dataSet = null;

            try
            {
                // This overload returns the DataSet directly with no status code, so no
                // DatabaseException is raised here.
                dataSet = db.GetDataSetRows("sp_GetDataExchangeAreasEx", parameter);

                //get the output parameter value
                maxRecordsInDatabase = Convert.ToInt32(recordsInDatabasePar.Value);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];    
                }
            }
            finally
            {
                if (dataSet != null)
                {
                    dataSet.Dispose();
                }

                db.CloseConnection();
            }
            
            // Null when the procedure returned no table at all.
            return null;
            
        }

        /// <summary>
        /// Reads the target groups of an area for a mandator, optionally only assigned ones, and
        /// can collapse rows that share a TargetGroupID.
        /// </summary>
        public static DataTable SelectTargetGroups(Guid mandator_id, Guid area_id, bool assigned_only, bool removeDuplicates, int user_id, AppUser user)
        {
            DbAccess db = new DbAccess();

			// assigned_only is sent as the one character string "1" or "0" rather than as a bit
			// value.
			List<SqlParameter> parameters = new List<SqlParameter>()
			{
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
				new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) { Value = area_id },
				new SqlParameter("@assigned_only", SqlDbType.NVarChar, 1) { Value = assigned_only ? "1" : "0" },
				new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id },
				user == null || user.HasFunction(Function.PFUSelection) // selecting all TG's
					? new SqlParameter("@tgm_user_id", SqlDbType.Int)
					: new SqlParameter("@tgm_user_id", SqlDbType.Int) { Value = user.UserId }
			};

            try
            {
                DataSet dataSet;

                // A nonzero status code is turned into a DatabaseException below; success requires
                // exactly 0.
                int result = db.GetDataSetRows(out dataSet, "sp_GetDataExchangeAreasTargetGroups", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_GetDataExchangeAreasTargetGroups", result);
                }

                // Clone copies only the schema, then each row is imported only if no row with the
                // same TargetGroupID is already present, so the first occurrence wins; rows with
                // IDs 5, 7, 5 become 5, 7.
                if (removeDuplicates && dataSet.Tables.Count > 0)
                {
                    DataTable dataTableWithoutDuplicates = dataSet.Tables[0].Clone();
                    foreach (DataRow dataRow in dataSet.Tables[0].Rows)
                    {
                        // The filter is built by wrapping the row's TargetGroupID text in single
                        // quotes, for example TargetGroupID='5'.
                        if (dataTableWithoutDuplicates.Select("TargetGroupID='" + dataRow["TargetGroupID"]?.ToString() + "'").Length == 0)
                        {
                            dataTableWithoutDuplicates.ImportRow(dataRow);
                        }
                    }

                    return dataTableWithoutDuplicates;
                }

                // Without deduplication the procedure's first table is returned as is, or null
                // when there is none.
                return (dataSet.Tables.Count > 0) ? dataSet.Tables[0] : null;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Selects all areas of a mandator for a given user.
        /// </summary>
        /// <param name="mandator_id">The ID of the mandator.</param>
        /// <param name="user_id">The ID of the user.</param>
        /// <param name="removeDuplicates">Specify weather duplicates should be removed from the datatable.</param>
        /// <returns>A DataTable with the selected data.</returns>
        public static DataTable SelectAll(Guid mandator_id, int user_id, bool removeDuplicates)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                               {
                                                   new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) {Value = mandator_id},
                                                   new SqlParameter("@user_id", SqlDbType.Int) {Value = user_id},
                                               };

            try
            {
                DataSet ds;
                // The out overload gives a status code; only 0 lets the method continue to the
                // table.
                int iRet = db.GetDataSetRows(out ds, "sp_GetDataExchangeAreas", parameter);
                if (iRet != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_GetDataExchangeAreas", iRet);
                }
                // With removeDuplicates false the table is returned unchanged, duplicates
                // included.
                if (!removeDuplicates)
                {
                    return ds.Tables[0];
                }

                // Rows are kept by the text of their id column, first occurrence only; ids A, B,
                // A, C yield A, B, C in that order.
                DataTable duplicateFreeTable = ds.Tables[0].Clone();
                List<string> ids = new List<string>();
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    string id = row["id"].ToString();
                    // List.Contains scans the list, so the cost grows with the square of the row
                    // count for large results.
                    if (!ids.Contains(id))
                    {
                        ids.Add(id);
                        duplicateFreeTable.ImportRow(row);
                    }
                }
                return duplicateFreeTable;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Applies an area to a target group.
        /// </summary>
        /// <param name="area_id">The ID of the area.</param>
        /// <param name="target_group_id">The ID of the target group.</param>
        public static void ApplyToTargetGroup(Guid area_id, int target_group_id)
        {
            // One procedure call per area and target group pair; its return value is not examined,
            // so a nonzero result is silent.
            DbAccess db = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                               {
                                                   new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) {Value = area_id},
                                                   new SqlParameter("@target_group_id", SqlDbType.Int) { Value = target_group_id},
                                               };
            try
            {
                db.Execute("sp_ApplyDataExchangeAreaToTargetGroup", parameter);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Applies the area to each target group in turn, returning early on a null or empty list.
        /// </summary>
        public static void ApplyToTargetGroup(Guid area_id, List<int> target_groups)
        {
            if (target_groups == null || target_groups.Count < 1)
            {
                return;
            }

            foreach (int targetGroupId in target_groups)
            {
                // Each call opens and closes its own connection, so ten target groups mean ten
                // separate round trips with no shared transaction.
                ApplyToTargetGroup(area_id, targetGroupId);
            }
        }

        /// <summary>
        /// Removes an area from a target group.
        /// </summary>
        /// <param name="area_id">The ID of the area.</param>
        /// <param name="target_group_id">The ID of the target group.</param>
        public static void RemoveFromTargetGroup(Guid area_id, int target_group_id)
        {
            // Mirror of ApplyToTargetGroup; the procedure's return value is likewise not examined.
            DbAccess db = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                               {
                                                   new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) {Value = area_id},
                                                   new SqlParameter("@target_group_id", SqlDbType.Int) { Value = target_group_id},
                                               };
            try
            {
                db.Execute("sp_RemoveDataExchangeAreaFromTargetGroup", parameter);
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Removes an area from a list of target groups.
        /// </summary>
        public static void RemoveFromTargetGroup(Guid area_id, List<int> target_groups)
        {
            // A null or empty list returns without touching the database.
            if (target_groups == null || target_groups.Count < 1)
            {
                return;
            }

            foreach (int targetGroupId in target_groups)
            {
                // Each removal runs through the single-group overload with its own connection, so
                // a failure part way leaves the earlier removals in place.
                RemoveFromTargetGroup(area_id, targetGroupId);
            }
        }

        /// <summary>
        /// Pages the files of one area; the sort order is passed as a free text expression of up to
        /// 256 characters rather than as an enum value.
        /// </summary>
        public static DataTable GetFiles(Guid area_id, int cursor_position, int? page_size, ref int maxRecordsInDatabase, string order_expression)
        {
            DbAccess db = new DbAccess();

            // Here a null or -1 page size still sends @recordsPerPage, but with no value, unlike
            // SelectAll and SearchFile which leave the parameter out.
            List<SqlParameter> parameters = new List<SqlParameter>
                                                {
                                                    new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) { Value = area_id },
                                                    new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursor_position },
                                                    page_size == null || page_size == -1
                                                        ? new SqlParameter("@recordsPerPage", SqlDbType.Int)
                                                        : new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = page_size },
                                                    new SqlParameter("@sortOrder", SqlDbType.VarChar, 256) { Value = order_expression }
                                                };

            //need to get bach the # records in the database
            SqlParameter recordsInDatabasePar = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            recordsInDatabasePar.Direction = ParameterDirection.Output;
            parameters.Add(recordsInDatabasePar);

            try
            {
                DataSet dataSet;
                db.GetDataSetRows(out dataSet, "sp_GetFilesForArea", parameters);

                //get the output parameter value
                maxRecordsInDatabase = Int32.Parse(recordsInDatabasePar.Value.ToString());

                // Null when the procedure delivered no table.
                return (dataSet.Tables.Count > 0) ? dataSet.Tables[0] : null;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        public static DataTable GetFilesForMandator(Guid mandatorId, int cursor_position, int? page_size, ref int maxRecordsInDatabase, string order_expression)
        {
            // The cursor, page size and order expression are passed on, with no search text.
            return BOFiles.GetFilesForMandator(mandatorId, cursor_position, page_size, ref maxRecordsInDatabase, null, order_expression);
        }

        /// <summary>
        /// Pages the files visible to one user across a mandator, sorted by creation date in the
        /// direction given by sortType.
        /// </summary>
        public static DataTable GetFilesForUser(Guid mandator_id, int user_id, int? page_size, int cursor_position, ref int maxRecordsInDatabase, FilesSortOrderType sortType, bool fetch_historized)
        {
            DataSet dataSet = null;

            DbAccess db = new DbAccess();

            // fetch_historized is sent as 1 or 0 in an Int parameter, and a null or -1 page size
            // sends @recordsPerPage with no value.
            List<SqlParameter> parameters = new List<SqlParameter>
                                                {
                                                    new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
                                                    new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id },
                                                    page_size == null || page_size == -1
                                                        ? new SqlParameter("@recordsPerPage", SqlDbType.Int)
                                                        : new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = page_size },
                                                    new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursor_position },
                                                    new SqlParameter("@sortOrder", SqlDbType.Int) { Value = (int)sortType },
                                                    new SqlParameter("@fetch_historized", SqlDbType.Int) { Value = fetch_historized ? 1 : 0 }
                                                };

            //need to get bach the # records in the database
            SqlParameter recordsInDatabasePar = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            recordsInDatabasePar.Direction = ParameterDirection.Output;
            parameters.Add(recordsInDatabasePar);

            try
            {
                // The status code is checked below; a nonzero value becomes a DatabaseException
                // naming the procedure.
                int result = db.GetDataSetRows(out dataSet, "sp_GetDataExchangeAreasFilesForUser", parameters);

                if (result != 0)
                {
                    throw new DatabaseException("sp_GetDataExchangeAreasFilesForUser", result);
                }

                //get the output parameter value
                maxRecordsInDatabase = Int32.Parse(recordsInDatabasePar.Value.ToString());

                return (dataSet.Tables.Count > 0) ? dataSet.Tables[0] : null;
            }
            finally
            {
                if (dataSet != null)
                {
                    dataSet.Dispose();
                }

                db.CloseConnection();
            }
        }

        /// <summary>
        /// returns the number of Files for a given user (targetgroups and posting roles)
        /// </summary>
        public static void GetFilesForUserCount(Guid mandator_id, int user_id, ref int maxRecordsInDatabase, bool fetch_historized)
        {
            // Result is delivered only through maxRecordsInDatabase; the DataSet is fetched
            // because the call needs an out target, then disposed in finally.
            DataSet dataSet = null;
            DbAccess db = new DbAccess();

            List<SqlParameter> parameters = new List<SqlParameter>
                                                {
                                                    new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id },
                                                    new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id },
                                                    new SqlParameter("@fetch_historized", SqlDbType.Int) { Value = fetch_historized ? 1 : 0 }
                                                };

            //need to get bach the # records in the database
            SqlParameter recordsInDatabasePar = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            
            recordsInDatabasePar.Direction = ParameterDirection.Output;
            parameters.Add(recordsInDatabasePar);

            try
            {
                // The same status code rule applies: anything other than 0 throws a
                // DatabaseException.
                int result = db.GetDataSetRows(out dataSet, "sp_GetDataExchangeAreasFilesForUserCount", parameters);

                if (result != 0)
                {
                    throw new DatabaseException("sp_GetDataExchangeAreasFilesForUserCount", result);
                }

                //get the output parameter value
                maxRecordsInDatabase = Int32.Parse(recordsInDatabasePar.Value.ToString());

            }
            finally
            {
                if (dataSet != null)
                {
                    dataSet.Dispose();
                }
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Create a new posting in the data exchange area.
        /// </summary>
        /// <param name="area_id">Defined the data exchange area.</param>
        /// <param name="filename">The filename of the posting.</param>
        /// <param name="name">The name of the posting.</param>
        /// <param name="description">Description of the posting.</param>
        /// <param name="mimetype">The mimetype.</param>
        /// <param name="filedata">Binary data</param>
        /// <param name="creator_user_id">The ID of the user who creates the posting.</param>
        /// <returns>The GUID of the posting.</returns>
        public static Guid UploadNewFile(Guid mandator_id, Guid area_id, string filename, string name, string description, string mimetype, byte[] filedata, string links, int creator_user_id)
        {
            // A null filename replaces filename, mimetype and filedata with empty values,
            // discarding any mimetype or data passed, so BOFiles never receives a null filename
            // from here; the file is stored with the DataExchangeDocument class.
            if(filename == null)
            {
                filename = string.Empty;
                mimetype = string.Empty;
                filedata = new byte[0];
            }

            //
            // create a new file in the data exchange area
            //
            return BOFiles.UploadNewFile(mandator_id, area_id, filename, name, description, mimetype, BOFiles.FileClasses.DataExchangeDocument, filedata, links, creator_user_id);
        }

        /// <summary>
        /// Update an exisiting file with new document for a data exchange area.
        /// </summary>
        /// <param name="file_id">The ID of the old file for the update.</param>
        /// <param name="file_name">The new filename and document.</param>
        /// <param name="document_title">The new title of the document.</param>
        /// <param name="document_description">The new description of the document.</param>
        /// <param name="mime_type">The new mime type of the document.</param>
        /// <param name="file_data">The file data of the new document.</param>
        /// <param name="user_id">The ID of the user.</param>
        public static void UpdateExistingFile(Guid mandator_id, Guid area_id, Guid file_id, string file_name, string document_title, string document_description, string mime_type, byte[] file_data, string links, int user_id)
        {
            // As in UploadNewFile, a null file name clears the name, mime type and data; the file
            // is updated through BOFiles first and only then is its history renewed, so a failed
            // update leaves the history stamp untouched.
            if(file_name == null)
            {
                file_name = string.Empty;
                mime_type = string.Empty;
                file_data = new byte[0];
            }

            //
            // update the existing file
            //
            BOFiles.UpdateExistingFile(mandator_id, file_id, file_name, document_title, document_description, mime_type, BOFiles.FileClasses.DataExchangeDocument, file_data, links, user_id);

            //
            // renew the posting stamp
            //
            RenewDocumentHistory(file_id);
        }

        /// <summary>
        /// Removal is handed entirely to BOFiles.DeleteFilePhysical; no area or history procedure
        /// is called here.
        /// </summary>
        public static void DeleteFile(Guid file_id)
        {
            BOFiles.DeleteFilePhysical(file_id);
        }

        /// <summary>
        /// Searches files for a user, limited to one area when area_id is set or across the whole
        /// mandator when it is Guid.Empty, and can sort the returned page in memory.
        /// </summary>
        public static DataTable SearchFile(Guid area_id, Guid mandator_id, int user_id, string search_string, int cursor_pos, int? page_size, ref int maxRecordsInDatabase, string order_expression)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                                   {
                                                       new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) {Value = mandator_id},
                                                       new SqlParameter("@user_id", SqlDbType.Int) {Value = user_id },
                                                       new SqlParameter("@search_string", SqlDbType.NVarChar, 512) { Value = search_string },
                                                       new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursor_pos },
                                                   };

            // Guid.Empty leaves @area_id out of the call; the second SearchFile overload relies on
            // this to search the whole mandator tree.
            if (area_id != Guid.Empty)
            {
                parameter.Add(new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) { Value = area_id });
            }

            // A null or -1 page size omits @recordsPerPage entirely.
            if (page_size != null && page_size != -1)
            {
                parameter.Add(new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = page_size });
            }

            //need to get bach the # records in the database
            SqlParameter recordsInDatabasePar = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            recordsInDatabasePar.Direction = ParameterDirection.Output;
            parameter.Add(recordsInDatabasePar);


            try
            {
                DataSet dataSet;

                int result = db.GetDataSetRows(out dataSet, "sp_SearchDataExchangeFile", parameter);

                if (result != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_SearchDataExchangeFile", result);
                }

                // The count goes through CommonHelper.GetInt with 0 as the fallback argument
                // instead of Int32.Parse.
                maxRecordsInDatabase = CommonHelper.GetInt(recordsInDatabasePar.Value.ToString(), 0);

                // Only an exact empty string skips sorting; the table is then returned as
                // delivered by the procedure.
                if (order_expression == "")
                {
                    return dataSet.Tables[0];
                }

                // Empty filter with order_expression as the sort string, for example a column name
                // followed by DESC; this reorders only the rows of the page the procedure
                // returned, not the full result set.
                DataRow[] rows = dataSet.Tables[0].Select("", order_expression);
                // The rows are copied into a schema clone because Select returns a row array, not
                // a table, and the original table keeps its order.
                DataTable ret = dataSet.Tables[0].Clone();

                foreach (DataRow currentRow in rows)
                {
                    ret.ImportRow(currentRow);
                }

                return ret;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Search in the whole mandator tree.
        /// </summary>
        public static DataTable SearchFile(Guid mandator_id, int user_id , string search_string, int cursor_pos, int page_size, ref int max_records, string order_expression)
        {
            // Passes Guid.Empty as the area so the search spans the mandator; the int page size is
            // widened to int? and -1 still means no paging.
            return SearchFile(Guid.Empty, mandator_id, user_id, search_string, cursor_pos, page_size, ref max_records, order_expression);
        }

        /// <summary>
        /// Marks a file as historized for one user through a procedure whose return value is not
        /// checked.
        /// </summary>
        public static void HistorizeFile(int user_id, Guid file_id)
        {
            DbAccess db = new DbAccess();
            
            List<SqlParameter> parameter = new List<SqlParameter>
                                                   {
                                                       new SqlParameter("@user_id", SqlDbType.Int) {Value = user_id},
                                                       new SqlParameter("@file_id", SqlDbType.UniqueIdentifier) { Value = file_id},
                                                   };
            try
            {
                db.Execute("sp_HistorizeDataExchangeFile", parameter);
            } 
            finally
            {
                db.CloseConnection();
            }
        }

        public static bool FileIsHistorizedForUser(int user_id, Guid file_id)
        {
            DbAccess db = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                                   {
                                                       new SqlParameter("@user_id", SqlDbType.Int) {Value = user_id},
                                                       new SqlParameter("@file_id", SqlDbType.UniqueIdentifier) { Value = file_id},
                                                   };
            try
            {
                // Any nonzero return value of the procedure is read as historized, zero as not
                // historized.
                return db.Execute("sp_DataExchangeFileIsHistorized", parameter) != 0;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        /// <summary>
        /// Called by UpdateExistingFile after a file is replaced; the procedure's return value is
        /// not examined.
        /// </summary>
        public static void RenewDocumentHistory(Guid file_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                                   {
                                                       new SqlParameter("@file_id", SqlDbType.UniqueIdentifier) {Value = file_id},
                                                   };
            try
            {
                dbAccess.Execute("sp_RenewDataExchangeFileHistory", parameter);
            } 
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Gets the last documents for a user ordered by the last change.
        /// </summary>
        /// <param name="user_id">The user ID.</param>
        /// <param name="mandator_id">The mandator ID.</param>
        /// <param name="maxCount">The maximum documents which should be selected.</param>
        /// <returns>A data table holding all requested data.</returns>
        public static DataTable GetLatestDataExchangePostings(int user_id, Guid mandator_id, int maxCount)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> parameter = new List<SqlParameter>
                                                   {
                                                       new SqlParameter("@user_id", SqlDbType.Int) {Value = user_id},
                                                       new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id},
                                                       new SqlParameter("@maxCount", SqlDbType.Int) { Value = maxCount},
                                                   };

            try
            {
                // This overload returns the DataSet without a status code, and maxCount is passed
                // on for the procedure to limit the rows.
                DataSet ds = dbAccess.GetDataSetRows("sp_GetLatestDataExchangePostings", parameter);

                // An empty DataTable instead of null is returned when no table came back, so
                // callers can bind or iterate without a null check.
                return (ds.Tables.Count > 0) ? ds.Tables[0] : new DataTable();
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Builds an HTMl Link to the desktop with an area id for direct navigation to the area.
        /// </summary>
        /// <param name="area_id">The ID of the area.</param>
        /// <param name="mandator_id">The ID of the mandator.</param>
        public static string BuildAreaLink(Guid area_id, Guid mandator_id, string baseUrl, string areaTitle)
        {
            // Builds an anchor whose href is baseUrl followed by /Desktop.aspx and a fixed query
            // string; only the title is HTML-encoded, while baseUrl and both GUIDs are inserted as
            // given.
            StringBuilder link = new StringBuilder("<a href=\"");

            link.Append(baseUrl);
            link.Append(@"/Desktop.aspx?");
            link.Append("id=");
            // Appending a Guid uses its default hyphenated string form, for example 8 4 4 4 12 hex
            // digits separated by hyphens.
            link.Append(area_id);
            link.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent");
            link.Append("&mandator_id=");
            link.Append(mandator_id);
            // Only this internal area link adds Mode=List; the external area link and both entry
            // links leave it out.
            link.Append("&Mode=List");
            link.Append("\">");
            link.Append(HttpUtility.HtmlEncode(areaTitle));
            link.Append("</a>");

            return link.ToString();
        }

        public static string BuildAreaLinkForExternalUrl(Guid area_id, Guid mandator_id, string externalBaseUrl, string areaTitle)
        {
            // A missing external base URL yields an empty string rather than an anchor, so mail
            // text can carry the external link only when the mandator has one.
            if (string.IsNullOrEmpty(externalBaseUrl))
            {
                return string.Empty;
            }

            StringBuilder link = new StringBuilder("");

            link.Append("<a href=\"");
            link.Append(externalBaseUrl);
            // The slash is added here, so a base URL that already ends in a slash produces a
            // double slash in the link.
            link.Append("/");
            link.Append(@"Desktop.aspx?");
            link.Append("id=");
            link.Append(area_id);
            link.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent");
            link.Append("&mandator_id=");
            link.Append(mandator_id);
            link.Append("\">");
            link.Append(HttpUtility.HtmlEncode(areaTitle));
            link.Append("</a>");

            return link.ToString();
        }


        /// <summary>
        /// Builds an HTML Link to a data exchange posting and to the desktop.
        /// </summary>
        /// <param name="entry_id">The ID of the posting.</param>
        /// <param name="area_id">The ID of the area.</param>
        /// <param name="mandator_id">The mandator ID.</param>
        public static string BuildEntryLink(Guid entry_id, Guid area_id, Guid mandator_id, string baseUrl, string entryTitle)
        {
            // Same pattern as the area link, with fileId placed before the area id so the desktop
            // can open the posting inside its area.
            StringBuilder link = new StringBuilder();

            link.Append("<a href=\"");
            link.Append(baseUrl);
            
            link.Append(@"/Desktop.aspx?");
            link.Append("fileId=");
            link.Append(entry_id);
            link.Append("&id=");
            link.Append(area_id);
            link.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent");
            link.Append("&mandator_id=");
            link.Append(mandator_id);
            link.Append("\">");
            link.Append(HttpUtility.HtmlEncode(entryTitle));
            link.Append("</a>");

            return link.ToString();
        }

        public static string BuildEntryLinkExternal(Guid entry_id, Guid area_id, Guid mandator_id, string baseUrlExternal, string entryTitle)
        {
            // Empty string, not an anchor, when no external base URL is set.
            if (string.IsNullOrEmpty(baseUrlExternal))
            {
                return string.Empty;
            }

            StringBuilder link = new StringBuilder("");

            link.Append("<a href=\"");
            link.Append(baseUrlExternal);
            link.Append("/");
            link.Append(@"Desktop.aspx?");
            link.Append("fileId=");
            link.Append(entry_id);
            link.Append("&id=");
            link.Append(area_id);
            link.Append("&targetGroup=-1&Menu=42&it=1&Room=DataExchangeContent");
            link.Append("&mandator_id=");
            link.Append(mandator_id);
            link.Append("\">");
            link.Append(HttpUtility.HtmlEncode(entryTitle));
            link.Append("</a>");

            return link.ToString();
        }

        /// <summary>
        /// Queues notification mails for ASAP subscribers.
        /// </summary>
        public static void QueueNotificationMails(Guid id, Guid area_id, string area, string title, AppUser user, string mode)
        {
            // All four links are built once before the subscriber query and reused for every
            // recipient; the external ones are empty strings when the mandator has no external
            // base URL.
            string tempPostingLink = BuildEntryLink(id, area_id, user.MandantId, user.Mandator.BaseVeldabexUrl, title);
            string tempExternalPostingLink = BuildEntryLinkExternal(id, area_id, user.MandantId, user.Mandator.BaseExternalUrl, title);

            string tempAreaLink = BuildAreaLink(area_id, user.MandantId, user.Mandator.BaseVeldabexUrl, area);
            string tempExternalAreaLink = BuildAreaLinkForExternalUrl(area_id, user.MandantId, user.Mandator.BaseExternalUrl, area);

            DbAccess db = new DbAccess();

            // Subscribers are looked up for the executing user's mandator, not for a mandator
            // passed in.
            List<SqlParameter> parameter = new List<SqlParameter>
                                               {
                                                   new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) {Value = user.MandantId},
                                                   new SqlParameter("@area_id", SqlDbType.UniqueIdentifier) {Value = area_id},
                                               };

            DataSet ds;

            try
            {
                // The connection is closed right after the read; if the read throws, the exception
                // propagates and no mail is queued.
                ds = db.GetDataSetRows("sp_GetDataExchangeASAPSubscribers", parameter);
            }
            finally
            {
                db.CloseConnection();
            }

            // No DataSet, no table or no rows means there is nobody to notify, so the method
            // returns quietly.
            if (ds == null || ds.Tables.Count <= 0 || ds.Tables[0].Rows.Count <= 0)
            {
                return;
            }

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // Rows with a database null email are skipped without any mail or logging.
                if (row["email"] != DBNull.Value)
                {
                    string mailKey = string.Empty;

                    // The mode selects the mail template key; any value other than "new" or "edit"
                    // skips the row, which for a fixed mode means every row is skipped.
                    switch (mode)
                    {
                        case "new":
                            mailKey = "LearnerDesktop.DataExchangeNewASAPNotification";
                            break;
                        case "edit":
                            mailKey = "LearnerDesktop.DataExchangeEditASAPNotification";
                            break;
                        default:
                            continue;
                    }

                    // The recipient is built from the row, with null first name and email turned
                    // into empty strings; the last name is read with ToString, so a database null
                    // there becomes an empty string too.
                    AffectedUser data = new AffectedUser(
                        Convert.ToInt32(row["intUserCn"]),
                        string.Empty,
                        row["Nachname"].ToString(),
                        row["Vorname"] != DBNull.Value ? row["Vorname"].ToString() : "",
                        Convert.ToInt32(row["Language_ID"]),
                        row["email"] != DBNull.Value ? row["email"].ToString() : "",
                        null,
                        default(Gender));

                    //build the context to the mail
                    ExecutingUser currentUser = new ExecutingUser(
                        user.UserId,
                        user.DescUserCn,
                        user.Lastname,
                        user.Surname,
                        user.LanguageId,
                        string.Empty,
                        user.MandantId);

                    // Each mail gets a context holding both internal and external area and posting
                    // links, the recipient, the sender and a new EntryStamp.
                    DataExchangeContext context = new DataExchangeContext(
                        new AreaLink(area, tempAreaLink, tempExternalAreaLink),
                        new PostingLink(title, tempPostingLink, tempExternalPostingLink),
                        data,
                        currentUser,
                        new EntryStamp(),
                        user.MandantId
                        );

                    MailRecipient userRecipient = new MailRecipient
                    {
                        UserId = data.UserId,
                        FirstName = data.Firstname,
                        LastName = data.Lastname,
                        Email = data.Email,
                        LanguageId = data.LanguageId
                    };

                    //create the mail
                    DataExchangeMailFactory factory = new DataExchangeMailFactory();
                    // A factory is created per recipient and chooses the mail sender for the
                    // template key and context.
                    BaseMail mail = factory.GetMailSender(mailKey, context);
                    // Mails go out one by one inside the loop, so an exception from one send stops
                    // the remaining recipients.
                    mail.SendEmail(userRecipient);
                }
            }
        }

        /// <summary>
        /// Get the root area to a given item or posting.
        /// </summary>
        /// <param name="item_id">The item id itself or the ID of a posting.</param>
        public static Guid GetDataExchangeRootNode(string item_id, Guid mandator_id)
        {
            DbAccess db = new DbAccess();

            // The item ID arrives as a string and is converted with CommonHelper.GetGuid before
            // being sent.
            List<SqlParameter> parameter = new List<SqlParameter>
                                               {
                                                   new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = CommonHelper.GetGuid(item_id) },
                                                   new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator_id }
                                               };
            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetDataExchangeRootNode", parameter);

                // Only a result of exactly one row yields an ID; zero rows or several rows both
                // fall through to Guid.Empty.
                if (ds.Tables.Count > 0
                    && ds.Tables[0].Rows.Count == 1)
                {
                    // The id column is turned into text and parsed, so a value that is not a GUID
                    // string throws here after the connection is closed.
                    return new Guid(ds.Tables[0].Rows[0]["id"].ToString());
                }
            }
            finally
            {
                db.CloseConnection();
            }

            return Guid.Empty;
        }

        /// <summary>
        /// Gets all users that have at least one daily mail to send.
        /// </summary>
        /// <returns>A dataset that contains all data exchange daily subscribers.</returns>
        public static DataSet GetDataExchangeDailySubscribers()
        {
            DataSet ds = null;
            DbAccess dbAccess = new DbAccess();

            try
            {
                // The procedure takes no parameters, so an empty list is passed; the DataSet is
                // handed back to the caller undisposed.
                ds = dbAccess.GetDataSetRows("sp_GetDataExchangeDailySubscribers", new List<SqlParameter>());
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ds;
        }

        /// <summary>
        /// Get all entries since a certain point in time of all data exchange daily subscribed areas of a user.
        /// </summary>
        /// <param name="user_id">The user ID.</param>
        /// <param name="mandator_id">The mandator ID.</param>
        /// <param name="since">All postings that happend since this data should be included in the dataset.</param>
        /// <returns>The database as a dataset.</returns>
        public static DataSet GetDataExchangeDailyNotificationEntryBulk(int user_id, Guid mandator_id, DateTime since)
        {
            List<SqlParameter> parameters;
            DataSet ds;

            // The user ID is sent under the name @intUserCn, unlike most procedures here which use
            // @user_id.
            parameters = new List<SqlParameter>
                             {
                                 new SqlParameter("@intUserCn", SqlDbType.Int) {Value = user_id},
                                 new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) {Value = mandator_id},
                                 new SqlParameter("@since", SqlDbType.DateTime) {Value = since}
                             };

            DbAccess dbAccess = new DbAccess();
            try
            {
                // No status code is checked; the DataSet is returned as delivered for the caller
                // to walk.
                ds = dbAccess.GetDataSetRows("sp_GetDataExchangeDailyNotificationEntryBulk", parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ds;
        }

        /// <summary>
        /// Checks if the data exchange area is blocked for the user. This is checked via the database function fn_IsDataExchangeAreaBlockedForUser
        /// </summary>
        public static bool IsBlockedForUser(int userId, Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                // Runs fn_IsDataExchangeAreaBlockedForUser through Execute and reads any nonzero
                // result as blocked and zero as not blocked.
                return dbAccess.Execute("fn_IsDataExchangeAreaBlockedForUser", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", SqlDbType.Int) {Value = userId},
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) {Value = itemId}
                }) != 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
