/*
 * Reads and writes item records for the BOItems partial class by calling SQL Server stored
 * procedures, either through Dapper on a connection from Database or through DbAccess helper
 * instances fed with SqlParameter lists. Most readers build a parameter list in which optional
 * filters are added only when a value is given, run one procedure, and return its first result
 * table or single row, or null when the result lacks the expected shape. The paged list methods
 * take a cursor position and page size and hand the total row count back through a ref argument.
 * DeleteItem runs the delete procedure first and only then clears stored search results and mails
 * the users that the request procedure returns. Each DbAccess connection is closed in a finally
 * block or by a using statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.ItemBooking.Actions;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;
using log4net;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// Partially updates an item by re-setting item permissions
        /// </summary>
        /// <param name="item_id">The item's GUID</param>
        /// <param name="permissions">A dictionary of item group GUIDs and rights</param>
        public static void SaveItemOUPermissions(Guid item_id, Dictionary<Guid, Right> permissions, Guid? mandatorId= null)
        {
            var cmd = "sp_SaveItemOUPermissions";
            // The permissions dictionary is turned into key/value integer pairs, with each Right
            // cast to its int value, and sent as one table-valued parameter of type
            // dbo.typeGuidIntPairs. An empty dictionary still sends a table, just with no rows, so
            // the procedure receives an explicit empty set rather than a missing parameter.
            // mandatorId goes in as given, null included.
            var p = new DynamicParameters(new
            {
                item_id,
                permissions = DbUtil.ConvertPairsToDataTable(permissions.ToDictionary(item => item.Key, item => (int)item.Value), "key", "value")
            .AsTableValuedParameter("dbo.typeGuidIntPairs"),
                mandatorId

            });

            // The output parameter has to be declared before the call so the procedure has
            // somewhere to write @version. Dapper only fills output values after the command has
            // run, so the value can only be read after the Query call.
            p.Add("@version", dbType: DbType.Int32, direction: ParameterDirection.Output);

            using (var conn = Database.CreateConnection())
            {
                try
                {
                    // Dapper opens a closed connection itself for the call and closes it again,
                    // which is why no explicit Open appears here, unlike GetItemByTag.
                    conn.Query(cmd, p, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure);

                    p.Get<int>("@version");
                }
                catch (Exception ex)
                {
                    // Errors are logged and rethrown, so callers learn that the permissions
                    // were not saved.
                    log.Error(ex);
                    throw;
                }
            }
        }


        public static List<int> GetRecertificationExcludedTargetGroups(Guid item_id, int version = 0)
        {
            var pms = new List<SqlParameter>()
            {
                new SqlParameter("@item_id", item_id)
            };
            // A version of 0 sends no @version parameter at all, so 0 cannot be used to ask for a
            // real version with that number.
            if (version != 0)
                pms.Add(new SqlParameter("@version", version));

            using (var dbHelper = new DbAccess())
            {
                var dsResult = dbHelper.GetDataSetRows("sp_GetRecertificationExcludedTargetGroups", pms);
                if (dsResult != null && dsResult.Tables.Count > 0)
                {
                    // Only the first result table is read, and each of its rows contributes the
                    // integer in its targetGroup_id column, in the order the procedure returns
                    // them.
                    return dsResult.Tables[0].AsEnumerable().Select(row => row["targetGroup_id"].GetInt().Value).ToList();
                }

                // Reached when the helper gives back no data set or one without tables, so callers
                // always get a list and never null.
                return new List<int>();
            }
        }

        public static List<UserTargetGroupResultRecord> GetRecertificationExcludedUsers(Guid? item_id,
            List<int> excludedTargetGroups,
            string globalSearch,
            BOUser.SortSpec sortSpec,
            int? cursorPos,
            int? recordsPerPage,
            ref int maxRecordsInDatabase)
        {
            var retVal = new List<UserTargetGroupResultRecord>();
            // @item_id is always sent, even when item_id is null, and the excluded target group
            // list and the sort order travel with every call; the sort spec goes over as its
            // integer enum value.
            var pms = new List<SqlParameter>
            {
                new SqlParameter("@item_id", item_id),
                DbUtil.Param("@excludedTargetGroups", excludedTargetGroups),
                new SqlParameter("@sortSpec", (int)sortSpec)
            };
            // Without a search text, neither pattern parameter is sent. With one, the text is
            // split into two patterns by DbUtil.SplitSeachPattern and passed as @pattern1 and
            // @pattern2.
            if (!string.IsNullOrEmpty(globalSearch))
            {
                var seachPattern = DbUtil.SplitSeachPattern(globalSearch);
                pms.Add(new SqlParameter("@pattern1", seachPattern.Item1));
                pms.Add(new SqlParameter("@pattern2", seachPattern.Item2));
            }
            // Both null and -1 mean "not given" for the paging values. For example, cursorPos = -1
            // with recordsPerPage = 20 sends only @recordsPerPage = 20.
            if (cursorPos != null && -1 != cursorPos)
            {
                pms.Add(new SqlParameter("@cursorPos", cursorPos));
            }
            if (recordsPerPage != null && -1 != recordsPerPage)
            {
                pms.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
            }
            // The caller's current count is sent in, and the same parameter carries the
            // procedure's count back out because it is marked InputOutput.
            var recordsInDbParam = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase);
            recordsInDbParam.Direction = ParameterDirection.InputOutput;
            pms.Add(recordsInDbParam);
            using (var dbHelper = new DbAccess()) {
                var dsResult = dbHelper.GetDataSetRows("sp_GetRecertificationExcludedUsersPreview", pms);
                if (dsResult != null && dsResult.Tables.Count > 0) {
                    // The count is read back only when a result table exists; if there is none,
                    // maxRecordsInDatabase keeps the value the caller passed in. If the returned
                    // value does not parse as an int, TryParse sets it to 0.
                    int.TryParse(recordsInDbParam.Value.ToString(), out maxRecordsInDatabase);
                    foreach (DataRow row in dsResult.Tables[0].Rows) {
                        // Each row becomes one record whose target group list always holds two
                        // entries, built from the targetGroups text and then the
                        // first2targetGroups text, in that order.
                        retVal.Add(new UserTargetGroupResultRecord(
                            row["user_id"].GetInt(),
                            row["login"].ToString(),
                            row["firstname"].ToString(),
                            row["lastname"].ToString(),
                            new List<MiniTargetGroupRecord>() 
                            {
                                new MiniTargetGroupRecord(row["targetGroups"].ToString()), 
                                new MiniTargetGroupRecord(row["first2targetGroups"].ToString())             
                            }                        
                        ));
                    }
                    return retVal;
                }
                // Without a result table an empty list is returned, and the ref count is left
                // untouched.
                return new List<UserTargetGroupResultRecord>();            
            }
        }

        /// <summary>
        /// Deletes an item
        /// </summary>
        /// <param name="item_id">The GUID of the initial item</param>
        /// <returns>Whether the item could be deleted or not</returns>
        public static bool DeleteItem(AppUser currentUser, Guid item_id)
        {
            // Assigned but not passed to the procedure. Only the user id, the item id and the
            // mandator's combine-modules flag (sent as 1 or 0) reach sp_DeleteItem.
            var mandator_id = currentUser.Mandator.Id;
            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId });
            parameters.Add(new SqlParameter("@item_id", item_id));
            parameters.Add(new SqlParameter("@combineModules", currentUser.Mandator.CombineModules ? 1 : 0));
            try
            {
                // A result code of 1 makes the method return false and skip the search cleanup and
                // the mails. Any other code counts as success.
                var resultCode = dbAccess.Execute("sp_DeleteItem", parameters);
                if (resultCode == 1)
                    return false;
                else
                {
                    // Search result cleanup runs before the mails. An exception thrown here skips
                    // the mails, but the finally block still closes the connection.
                    BOSearch.DeleteSearchResultsPhysical(item_id);
                    SendMails(item_id, currentUser.Mandator);
                }
            }
            finally
            {
                // Closes only this method's connection; SendMails opens and closes its own
                // DbAccess.
                dbAccess.CloseConnection();
            }

            return true;
        }

        /// <summary>
        /// Sends the delete notification to every user returned by sp_GetUsersRequestingItem for
        /// the item, one mail per result row, each built through ItemMailFactory with the
        /// "AdminTool.Inhalt.Command.DELETE" key.
        /// </summary>
        private static void SendMails(Guid item_id, Mandator mandator) {
            ItemMailFactory factory = new ItemMailFactory();

            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));

            try
            {
                DataSet dsResult = dbAccess.GetDataSetRows("sp_GetUsersRequestingItem", parameters);
                if (dsResult != null && dsResult.Tables.Count > 0)
                {
                    foreach (DataRow row in dsResult.Tables[0].Rows)
                    {
                        var actor_id = row["user_id"].GetInt().Value;
                        // The mandator's default language id is passed as the fallback value for
                        // the row's Language_ID.
                        var language_id = row["Language_ID"].GetInt(mandator.DefaultLanguageId);
                        var mandatorId = row["mandator_id"].GetGuid();
                        var descUserCn = row["descUserCn"].ToString();

                        // The requesting user is passed both as actor and as second user id, and
                        // the booking state is fixed to Processing for every mail.
                        var itemBookingContext = new ItemBookingContext(actor_id, language_id, item_id, BookingState.Processing, mandatorId, actor_id, descUserCn);
                        var itemActionContext = new ItemActionContext(itemBookingContext);
                        IMailSender mailSender = factory.GetMailSender("AdminTool.Inhalt.Command.DELETE", itemActionContext);
                        // The recipient comes from the booking context, and the second argument is
                        // passed as null.
                        mailSender.SendEmail(itemBookingContext.MailRecipient, null, actor_id);
                    }
                }
            }
            catch (Exception ex)
            {
                // Mail failures are only logged as a message and not rethrown. The item is already
                // deleted by then, so DeleteItem still returns true, and rows after the failing
                // one get no mail.
                log.Error(ex.Message);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }


        public static DataRow GetItemData(Guid item_id)
        {
            return GetItemData(item_id, null);
        }

        /// <summary>
        /// Gets the title of an item with the date if it is an appointment for learners.
        /// </summary>
        public static string GetItemTitleWithDateForLearnersById(Guid item_id)
        {
            // For the empty GUID the item type is not checked, and the learner title of whatever
            // row the lookup returns is given back directly.
            if (item_id.Equals(Guid.Empty))
                return GetItemData(item_id).GetColumnValue<string>(Columns.TitleForLearners);
            var item = GetItemData(item_id);
            // A missing or unreadable itemType_id falls back to ItemType.Unknown, so such items get
            // no date.
            if (CommonHelper.GetInt(item["itemType_id"], (int)ItemType.Unknown) != (int)ItemType.APPOINTMENT)
                return item.GetColumnValue<string>(Columns.TitleForLearners);

            // Produces "<learner title> (<formatted date range>)" from the row's startDate and
            // endDate, with null passed as the third formatting argument.
            return string.Format(
                "{0} ({1})",
                item[Columns.TitleForLearners],
                DateRangeFormatter.FormatDateRange(item["startDate"], item["endDate"], null));
        }

        /// <summary>
        /// Gets the title for learners of an item.
        /// </summary>
        public static string GetItemTitleForLearnersById(Guid item_id)
        {
            // Both title getters read the latest row from the overload without version, so they
            // need GetItemData to find exactly one row; on null they fail when reading the column.
            return GetItemData(item_id).GetColumnValue<string>(Columns.TitleForLearners);
        }

        public static string GetItemTitleById(Guid item_id)
        {
            return GetItemData(item_id).GetColumnValue<string>(Columns.Title);
        }

        /// <summary>
        /// Returns the itemVersion from sp_GetLastValidMainVersion, or null unless the procedure
        /// returns exactly one row.
        /// </summary>
        public static int? GetLastValidVersion(Guid item_id, DateTime? date)
        {
            var db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));

            // Without a date, @created is not sent at all.
            if (date.HasValue)
            {
                parameters.Add(new SqlParameter("@created", date.Value));

            }

            try
            {
                DataTable dt = db.GetDataSetRows("sp_GetLastValidMainVersion", parameters).Tables[0];
                if (dt != null && dt.Rows.Count == 1)
                {
                    // The single-argument GetInt call converts the itemVersion cell to the
                    // nullable int that the method returns.
                    return CommonHelper.GetInt(dt.Rows[0]["itemVersion"]);
                }
                else
                    return null;
            }
            finally
            {
                db.CloseConnection();

            }
        }


        /// <summary>
        /// Gets the data of an item
        /// </summary>
        /// <param name="item_id">The item's GUID</param>
        /// <returns>The item's data</returns>
        public static DataRow GetItemData(Guid item_id, int? version, int user_id = 0, Guid? session_id = null)
        {
            // Every optional filter is added only when set: version when it has a value, user_id
            // when above 0 and session_id when not null. With user_id = 0 and no session, only
            // @item_id and perhaps @version are sent.
            var db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));

            if (version.HasValue)
            {
                parameters.Add(new SqlParameter("@version", version));
            }

            if (user_id > 0)
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
            }

            if (session_id != null)
            {
                parameters.Add(new SqlParameter("@session_id", session_id));
            }

            try
            {
                DataTable dt = db.GetDataSetRows("sp_GetItemData", parameters).Tables[0];
                // Exactly one row must come back. Zero rows or several rows both give null, so
                // callers cannot tell those cases apart.
                if (dt != null && dt.Rows.Count == 1)
                {
                    return dt.Rows[0];
                }
                else
                    return null;
            }
            finally
            {
                db.CloseConnection();
            }
        }


        /// <summary>
        /// get basic information about a specified item
        /// </summary>
        public static DataRow GetItemInfoBaseProperties(Guid item_id, int? version)
        {
            // Same one-row rule as GetItemData, but it reads sp_GetItemInfoBase and accepts only
            // the item id and an optional version.
            var db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));

            if (version.HasValue)
            {
                parameters.Add(new SqlParameter("@version", version));
            }

            try {
                DataTable dt = db.GetDataSetRows("sp_GetItemInfoBase", parameters).Tables[0];
                if (dt != null && dt.Rows.Count == 1) {
                    return dt.Rows[0];
                } else return null;
            }
            finally {
                db.CloseConnection();
            }
        }


        public static List<Guid> GetItemByTag(Guid mandator_id, string tag)
        {
            var cmd = "sp_GetItemByTag";
            var p = new DynamicParameters(new { mandator_id, tag });

            using (var conn = Database.CreateConnection())
            {
                // The connection is opened explicitly and disposed by the using block. All
                // returned GUIDs are materialized with ToList before it closes.
                conn.Open();
                return conn.Query<Guid>(cmd, p, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        public static List<Guid> GetItemByTitle(Guid mandator_id, string title, ItemType itemType)
        {
            var cmd = "sp_GetItemByTitle";
            // Dapper sends the ItemType enum as its underlying integer value.
            var p = new DynamicParameters(new { mandator_id, title, itemType });

            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn.Query<Guid>(cmd, p, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
            }
        }


        public static DataTable GetItems(Guid mandatorId, int currentUserId, bool trainingsMultiMandator,
            ItemType itemType, string searchFilter, string tagFilter, string orderBy, int? cursorPos, int? recordsPerPage, ref int maxRecordsInDatabase, 
            bool? isExternalItem, bool? isDeletedItem = false, bool? isScorable = true, bool? isAvailableForEduCatalog = true, bool? isExcludedEduOffer = false, List<Guid> onlyAssignedItems = null)
        {
            // The search patterns are always sent, even when searchFilter is null or empty; what
            // the split gives for such input depends on DbUtil.SplitSeachPattern.
            var seachPattern =  DbUtil.SplitSeachPattern(searchFilter);
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandatorId));
            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            parameters.Add(new SqlParameter("@trainingsMultiMandator", trainingsMultiMandator));
            parameters.Add(new SqlParameter("@pattern1", seachPattern.Item1));
            parameters.Add(new SqlParameter("@pattern2", seachPattern.Item2));
  
            // ItemType.Unknown means no type filter, so @itemType_id is left out.
            if (itemType != ItemType.Unknown)
            {
                parameters.Add(new SqlParameter("@itemType_id", (int)itemType));
            }
            if (!string.IsNullOrEmpty(tagFilter))
            {
                parameters.Add(new SqlParameter("@tagFilter", tagFilter));
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                // The sort key is lowercased before sending, so "Title" and "title" reach the
                // procedure as the same value.
                parameters.Add(new SqlParameter("@orderBy", orderBy.ToLower()));
            }
            if (cursorPos != null && -1 != cursorPos)
            {
                parameters.Add(new SqlParameter("@cursorPos", cursorPos));
            }
            if (recordsPerPage != null && -1 != recordsPerPage)
            {
                parameters.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
            }

            // Each nullable flag is left out when null and otherwise sent as 1 or 0. With the
            // default arguments, @isDeletedItem = 0, @isScorable = 1, @isAvailableForEduCatalog =
            // 1 and @excludeEduOffer = 0 are sent unless the caller passes null.
            if (isExternalItem != null)
            {
                parameters.Add(new SqlParameter("@isExternalItem", isExternalItem.Value ? 1 : 0));
            }

            if (isDeletedItem != null)
            {
                parameters.Add(new SqlParameter("@isDeletedItem", isDeletedItem.Value ? 1 : 0));
            }

            if (isScorable != null)
            {
                parameters.Add(new SqlParameter("@isScorable", isScorable.Value ? 1 : 0));
            }

            if (isAvailableForEduCatalog != null)
            {
                parameters.Add(new SqlParameter("@isAvailableForEduCatalog", isAvailableForEduCatalog.Value ? 1 : 0));
            }

            // The argument isExcludedEduOffer is sent under the parameter name @excludeEduOffer.
            if (isExcludedEduOffer != null) {
                parameters.Add(new SqlParameter("@excludeEduOffer", isExcludedEduOffer.Value ? 1 : 0));
            }

            // An empty list is treated like null, so no @assignedItems parameter is sent.
            if (onlyAssignedItems != null && onlyAssignedItems.Count > 0) {
                parameters.Add(DbUtil.Param("@assignedItems", onlyAssignedItems));
            }

            try
            {
                // Reset before the query, so the count is 0 whenever the table is empty or no
                // table comes back.
                maxRecordsInDatabase = 0;
                DataSet dsResult = db.GetDataSetRows("sp_GetItems", parameters);
                if (dsResult != null && dsResult.Tables.Count > 0)
                {
                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        // The total comes from the TotalCount column of the first row only; a
                        // missing or unreadable value gives 0. With a page of 20 rows out of 135
                        // matches, for example, the caller would get 135 if the procedure puts
                        // that total in TotalCount.
                        maxRecordsInDatabase = CommonHelper.GetInt(dsResult.Tables[0].Rows[0]["TotalCount"], 0);
                    }

                    return dsResult.Tables[0];
                }
            }
            finally
            {
                db.CloseConnection();
            }
            // Reached only when the helper gives no data set or one without tables.
            return null;
        }


        public static DataTable GetAvailableItemsForCorrection(Guid mandatorId, bool trainingsMultiMandator, 
                                                                List<ItemType> internalItemTypes, List<ItemType> externalItemTypes, 
                                                                string searchFilter, string tagFilter, string orderBy, 
                                                                int? cursorPos, int? recordsPerPage, ref int maxRecordsInDatabase, 
                                                                bool? isDeletedItem = false, bool? isScorable = true, bool? isAvailableForEduCatalog = true, bool? isExcludedEduOffer = false)
        {
            // Mirrors GetItems, but without a current user, external flag or assigned item list,
            // and with separate internal and external item type sets.
            var seachPattern = DbUtil.SplitSeachPattern(searchFilter);
            DbAccess db = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandatorId));
            parameters.Add(new SqlParameter("@trainingsMultiMandator", trainingsMultiMandator));
            parameters.Add(new SqlParameter("@pattern1", seachPattern.Item1));
            parameters.Add(new SqlParameter("@pattern2", seachPattern.Item2));

            // Both type lists must be non-null. Each is sent as a one-column "value" table of
            // integer type ids, and an empty list gives an empty table.
            parameters.Add(new SqlParameter("@internalItemTypes", DbUtil.ConvertToDataTable(internalItemTypes.Select(it => (int)it).ToList(), "value")));
            parameters.Add(new SqlParameter("@externalItemTypes", DbUtil.ConvertToDataTable(externalItemTypes.Select(it => (int)it).ToList(), "value")));
            if (!string.IsNullOrEmpty(tagFilter))
            {
                parameters.Add(new SqlParameter("@tagFilter", tagFilter));
            }
            if (!string.IsNullOrEmpty(orderBy))
            {
                parameters.Add(new SqlParameter("@orderBy", orderBy.ToLower()));
            }
            if (cursorPos != null && -1 != cursorPos)
            {
                parameters.Add(new SqlParameter("@cursorPos", cursorPos));
            }
            if (recordsPerPage != null && -1 != recordsPerPage)
            {
                parameters.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
            }

            if (isDeletedItem != null)
            {
                parameters.Add(new SqlParameter("@isDeletedItem", isDeletedItem.Value ? 1 : 0));
            }

            if (isScorable != null)
            {
                parameters.Add(new SqlParameter("@isScorable", isScorable.Value ? 1 : 0));
            }

            if (isAvailableForEduCatalog != null)
            {
                parameters.Add(new SqlParameter("@isAvailableForEduCatalog", isAvailableForEduCatalog.Value ? 1 : 0));
            }

            if (isExcludedEduOffer != null)
            {
                parameters.Add(new SqlParameter("@excludeEduOffer", isExcludedEduOffer.Value ? 1 : 0));
            }

            try
            {
                maxRecordsInDatabase = 0;
                DataSet dsResult = db.GetDataSetRows("sp_GetAvailableItemsForCorrection", parameters);
                if (dsResult != null && dsResult.Tables.Count > 0)
                {
                    if (dsResult.Tables[0].Rows.Count > 0)
                    {
                        // Same count rule as GetItems: TotalCount is read from the first row, and
                        // the count stays 0 when there are no rows.
                        maxRecordsInDatabase = CommonHelper.GetInt(dsResult.Tables[0].Rows[0]["TotalCount"], 0);
                    }

                    return dsResult.Tables[0];
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return null;
        }


        /// <summary>
        /// Returns the first table from sp_GetItemVersions as is; the helper is disposed by the
        /// using block once the table is taken.
        /// </summary>
        public static DataTable GetItemVersions(Guid item_id)
        {
            using (var dbAccess = new DbAccess())
            {
                var parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@item_id", item_id));

                DataSet dsResult = dbAccess.GetDataSetRows("sp_GetItemVersions", parameters);

                return dsResult.Tables[0];
            }
        }

        public static DataTable GetItemTutors(AppUser currentUser, Guid item_id) {
            // The mandator id is taken from the current user, so tutors are read within that
            // user's mandator.
            var mandator_id = currentUser.Mandator.Id;
            var dbAccess = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            try
            {
                return dbAccess.GetDataSetRows("sp_GetItemTutors", parameters).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static bool IsUserExcludedFromRecertification(Guid item_id, int user_id) {
            using (var dbAccess = new DbAccess()) {
                var parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@user_id", user_id));
                parameters.Add(new SqlParameter("@item_id", item_id));

                // A null result or any value of 0 or less gives false. For example, 2 gives true
                // and null gives false.
                int? returnValue = dbAccess.ExecuteNullableResult("fn_IsUserExcludedFromRecertification", parameters);
                return returnValue.HasValue ? returnValue.Value > 0 : false;
            }
        }

        public static DataTable SelectItemTypes(bool? isScorable, bool? isExpirable, bool? isCertifiable)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            // Each filter flag is left out when null and otherwise sent as 1 or 0. Calling
            // SelectItemTypes(true, null, false) sends @isScorable = 1 and @isCertifiable = 0.
            if (isScorable != null)
            {
                parameters.Add(new SqlParameter("@isScorable", (Convert.ToInt32((bool)isScorable ? 1 : 0))));
            }

            if (isExpirable != null)
            {
                parameters.Add(new SqlParameter("@isExpirable", (Convert.ToInt32((bool)isExpirable ? 1 : 0))));
            }

            if (isCertifiable != null)
            {
                parameters.Add(new SqlParameter("@isCertifiable", (Convert.ToInt32((bool)isCertifiable ? 1 : 0))));
            }

            try
            {
                DataSet dsResult = db.GetDataSetRows("sp_GetItemTypes", parameters);
                if (dsResult != null && dsResult.Tables.Count > 0)
                {
                    return dsResult.Tables[0];
                }
                else return null;
            }
            finally
            {
                db.CloseConnection();
            }
        }


        public static DataTable SelectLearningTypes()
        {
            var db = new DbAccess();
            // The empty parameter list makes sp_GetLearningTypes run without filters.
            var parameters = new List<SqlParameter>();

            try
            {
                DataSet dsResult = db.GetDataSetRows("sp_GetLearningTypes", parameters);
                if (dsResult != null && dsResult.Tables.Count > 0)
                {
                    return dsResult.Tables[0];
                }
                else
                    return null;
            }
            finally
            {
                db.CloseConnection();
            }
        }



        public static DataRow SelectLearningType(int id)
        {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", id));
            try
            {
                DataSet dsResult = db.GetDataSetRows("sp_GetLearningType", parameters);
                // Returns the first row only. A missing data set, a missing table and an empty
                // table all give null.
                if (dsResult != null && dsResult.Tables.Count > 0 && dsResult.Tables[0].Rows.Count > 0)
                {
                    return dsResult.Tables[0].Rows[0];
                }
                else
                    return null;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        public static DataTable SearchableItems() {
            var db = new DbAccess();
            var parameters = new List<SqlParameter>();

            try {
                // Sends no parameters and returns the first table, or null when none comes back.
                DataSet dsResult = db.GetDataSetRows("sp_GetSearchablItemTypes", parameters);
                if (dsResult != null && dsResult.Tables.Count > 0) {
                    return dsResult.Tables[0];
                } else
                    return null;
            } finally {
                db.CloseConnection();
            }
        }
    }    
}
