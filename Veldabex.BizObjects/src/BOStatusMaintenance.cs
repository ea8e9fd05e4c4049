/*
 * Runs the retention lifecycle of statuses for one mandator. Stored procedures select the statuses
 * due for pre-deletion or physical deletion. Each affected user first gets an archived user
 * record, then DBStatusDeletionManager handles the statuses one at a time and the outcome goes
 * into a daily deletion log. Pre-deletion returns the ids it marked and saves them against that
 * log in one transaction; restoration takes such ids back, reverses them and appends a summary to
 * the same log. A failing status is logged and skipped so the rest of the batch continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WELRODOR.Utils;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using Veldabex.BizObjects.StatusDeletion;
using System.Transactions;
using Veldabex.Ims.Models.Sp;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Every member is static and the only shared field is the logger, so nothing carries over
    /// between calls; within each batch, archived users are created before any status is handed to
    /// the deletion manager.
    /// </summary>
    public class BOStatusMaintenance
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOStatusMaintenance));
        #region Status PreDeletion
        /// <summary>
        /// Mark statuses of all users in given mandator as pre-deleted
        /// </summary>
        public static List<Guid> PreDeleteStatuses(Mandator mandator)
        {
            // Holds only the ids whose pre-deletion succeeded; it is both the return value and the
            // list stored as detail rows for the daily log.
            var preDeletedStatuses = new List<Guid>();
            var statusesToBePreDeleted = GetStatusesToBePreDeleted(mandator.Id, mandator.DeleteAfterYearsDefault);

            // Start and end times come from the database clock so the daily log entry is on the
            // same clock as the database rows.
            var startTime = Database.GetDatabaseTime();
            var errorLog = "";
            int errorState = 0;
            // Each user id is added once, and ids of zero or below are skipped, so a user with
            // five statuses lacking an archived user triggers one creation, not five.
            var userIdsMissingArchiveUser = new List<int>();
            foreach (var status in statusesToBePreDeleted)
            {
                if (!status.ArchivedUserId.HasValue && status.UserId > 0 && !userIdsMissingArchiveUser.Contains(status.UserId))
                {
                    userIdsMissingArchiveUser.Add(status.UserId);
                }
            }

            // Runs before the loop so that the deletion manager finds an archived user for every
            // status; if creation fails it is only logged and the loop still runs.
            CreateMissingArchivedUsers(userIdsMissingArchiveUser, "pre-deletion");

            foreach (var status in statusesToBePreDeleted)
            {
                try
                {
                    // A reported failure is turned into an exception carrying result.Error, so the
                    // catch below handles thrown and reported failures the same way.
                    var manager = new DBStatusDeletionManager(new StatusContextData(status), DBStatusDeletionManager.ActionType.PreDeletion);
                    var result = manager.Execute();
                    if (result.Success)
                    {
                        log.InfoFormat("Status '{0}' for user '{1}' could be marked as preDeleted!", status.StatusId, status.UserName);
                        preDeletedStatuses.Add(status.StatusId);
                        // The module cache for this user and item is cleared only after a
                        // successful pre-deletion.
                        BOModules.Instance.InvalidateModuleCache(status.UserId, status.ItemId);
                    }
                    else
                    {
                        throw new Exception(result.Error);
                    }                    
                }
                catch (Exception e)
                {
                    log.Warn($"Could not delete status {status.StatusId} in mandator {mandator.Name} for user {status.UserName} ({status.UserId})", e);
                    errorLog += $"Could not delete status {status.StatusId} in mandator {mandator.Name} for user ({status.UserId}). Exception: {e.Message}" + Environment.NewLine;
                    // Once any status fails, errorState stays 1 for the whole run, while the
                    // success count is still recorded.
                    errorState = 1;
                }
            }

            var endTime = Database.GetDatabaseTime();
            // Appends a summary line, for example "… - 8 from 10 statuses marked as pre-deleted"
            // when two of ten failed, with the date formatted by the mandator's resource string.
            errorLog += string.Format("{0} - {1} from {2} statuses marked as pre-deleted",Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString")), preDeletedStatuses.Count, statusesToBePreDeleted.Count);
            // The daily log row and its detail rows are committed together; if no log id comes
            // back or saving the details fails, Complete is skipped and both are rolled back. The
            // per-status changes above ran before this scope opened and are not part of it.
            using (var transaction = new TransactionScope())
            {
                var dailyLogId = BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.PreDeletion, startTime, endTime, preDeletedStatuses.Count, errorLog, errorState);

                if (dailyLogId != null && dailyLogId > 0 
                    && SavePreDeletionStatuses(dailyLogId.Value, preDeletedStatuses))
                {
                    transaction.Complete();
                }
            }                       
            // The successful ids are returned whether or not the daily log was saved.
            return preDeletedStatuses;
        }
        /// <summary>
        /// Sends the whole id list to the procedure as a single parameter built by DbUtil.Param; a
        /// null list becomes empty, so the procedure is still called.
        /// </summary>
        public static bool SavePreDeletionStatuses(int dailyLog_id, List<Guid> predeletedStatuses)
        {
            var procedureName = "sp_SaveStatusPreDeletionDetails";
            var paramsList = new List<SqlParameter>
            {
                new SqlParameter("@dailyLog_id", SqlDbType.Int) { Value = dailyLog_id }
            };

            predeletedStatuses = predeletedStatuses ?? new List<Guid>();
            var paramPreDeletedStatuses = DbUtil.Param("@predeletedStatuses", predeletedStatuses);
            paramsList.Add(paramPreDeletedStatuses);

            using (var dbAccess = new DbAccess())
            {
                // A return value of 0 from Execute counts as success; any other value makes the
                // method return false.
                if (dbAccess.Execute(procedureName, paramsList) != 0)
                    return false;
            }

            return true;
        }
        /// <summary>
        /// Returns one page of pre-deleted statuses for a daily log, plus the total number of
        /// matching rows through totalRecords.
        /// </summary>
        public static DataTable GetPreDeletionStatuses(int dailyLog_id,
            string globalSearch,
            Guid? item_id,
            int? itemType_id,
            int pageIndex,
            int recordsPerPage,
            out int totalRecords)
        {
            // The global search text is split into a title part and a user part, passed as the
            // title and userSearch parameters.
            var tupleFilterValues = DbUtil.SplitSeachPattern(globalSearch, true);

            var param = new DynamicParameters(new
            {
                dailyLog_id,
                title = tupleFilterValues.Item1,
                userSearch = tupleFilterValues.Item2,
                item_id,
                itemType_id,
                pageIndex,
                recordsPerPage
            });

            var totalRecordsSqlParamName = "@totalRecords";
            param.Add(totalRecordsSqlParamName, dbType: DbType.Int32, direction: ParameterDirection.Output);

            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                var dt = new DataTable();
                dt.Load(connection.ExecuteReader(sql: "sp_GetPreDeletionStatuses",
                    param: param,
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure));

                // The output parameter is read only after dt.Load has consumed the reader, because
                // an output value from a procedure is not available while its result set is still
                // open.
                totalRecords = param.Get<int>(totalRecordsSqlParamName);
                return dt;
            }
        }

        /// <summary>
        /// The procedure decides which statuses qualify, given the mandator's default number of
        /// retention years; Dapper maps the columns to StatusDeletionInfo by name.
        /// </summary>
        public static List<StatusDeletionInfo> GetStatusesToBePreDeleted(Guid mandator_id, int deleteAfterYearsDefault)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                return connection.Query<StatusDeletionInfo>(sql: "sp_GetStatusesToBePreDeleted",
                    param: new { mandator_id, deleteAfterYearsDefault },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure).ToList();
            }
        }
        #endregion Status PreDeletion

        #region Status Restoration
        /// <summary>
        /// The ids go in as a table-valued parameter of type dbo.typeGuidList with one column
        /// "value"; the rows returned can include statuses that were not in the list, which
        /// RestoreStatuses reports separately.
        /// </summary>
        public static DataTable GetStatusesToBeRestored(Guid mandator_id, List<Guid> preDeletedStatuses)
        {
            var param = new DynamicParameters(new
            {
                mandator_id,
                statusIds = DbUtil.ConvertToDataTable(preDeletedStatuses, "value").AsTableValuedParameter("dbo.typeGuidList")
            });

            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                var dt = new DataTable();
                dt.Load(connection.ExecuteReader(sql: "sp_GetStatusesToBeRestored",
                    param: param,
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure));
                return dt;
            }
        }

        public static StatusRestorationInfo RestoreStatuses(AppUser appUser, int dailyLogId, List<Guid> preDeletedStatuses)
        {
            var result = new StatusRestorationInfo();
            // Local time is used only to measure how long the restore took, for the action log.
            var datetime = DateTime.Now;
            var errorLog = string.Empty;

            var statusesList = GetStatusesToBeRestored(appUser.MandantId, preDeletedStatuses);
            // The attempted count is every row the procedure returned, including rows that were
            // not requested.
            result.CountStatusesRestoresAttempted = statusesList.Rows.Count;

            foreach (DataRow dr in statusesList.Rows)
            {
                var statusId = CommonHelper.GetGuid(dr["status_id"]);
                var itemId = CommonHelper.GetGuid(dr["item_id"]);
                var userId = CommonHelper.GetInt(dr["user_id"]);
                var userName = dr["userName"].ToString();
                var itemTitle = dr["itemTitle"].ToString();
                var startDate = (DateTime)dr["startDate"];

                try
                {
                    // A row whose id was not requested is still restored, but its "user / title"
                    // is also appended to ExtraRestored so the caller can show it.
                    if (!preDeletedStatuses.Contains(statusId))
                    {
                        result.ExtraRestored += $"{Environment.NewLine}{userName} / {itemTitle}";
                    }

                    // The cast assumes the column holds the integer value of an ItemType member.
                    var itemTypeId = (ItemType)dr["itemType_id"];
                    var isExternal = CommonHelper.GetBool(dr["isExternal"], false);
                    var sessionId = CommonHelper.GetGuidNullable(dr["session_id"]);
                    var certificateId = CommonHelper.GetGuidNullable(dr["certificate_id"]);
                    var educationTimeId = CommonHelper.GetGuidNullable(dr["educationTime_id"]);
                    var isLatestStatusForSession = CommonHelper.GetBool(dr["isLatestStatusForSession"], false);

                    // userId.Value throws when user_id is null; the catch below then logs that row
                    // as failed and moves on to the next.
                    var statusContextData = new StatusContextData(statusId, userId.Value, itemId, isExternal, itemTypeId, startDate, sessionId, certificateId, educationTimeId, null, isLatestStatusForSession);

                    var restoreManager = new DBStatusDeletionManager(statusContextData, DBStatusDeletionManager.ActionType.Restore);
                    var restoreResult = restoreManager.Execute();

                    
                    if (restoreResult.Success)
                    {
                        result.RestoredStatusIds.Add(statusId);
                        // The cache is cleared for the context's OriginalUserId and the row's
                        // item, and only after a successful restore.
                        BOModules.Instance.InvalidateModuleCache(statusContextData.OriginalUserId, itemId);
                    }
                    else
                    {
                        throw new Exception(restoreResult.Error);
                    }
                }
                catch (Exception e)
                {
                    log.Warn($"Could not restore status {statusId} in mandator {appUser.Mandator.Name} for user ({userId})", e);
                    errorLog += $"Could not restore status {statusId} in mandator {appUser.Mandator.Name} for user ({userId}). Exception: {e.Message}" + Environment.NewLine;
                }
            }

            // For example "3 from 4 statuses restored. " followed by one line per failure; the
            // same text goes to the user's action log and to the daily log.
            var actionDescription = $"{result.RestoredStatusIds.Count} from {statusesList.Rows.Count} statuses restored. " + errorLog;
            // The elapsed milliseconds since the start of the method are stored with the action,
            // linked to the daily log id.
            appUser.LogAction(EnumAction.ActRestorePreDeletedStatuses, actionDescription, Convert.ToInt32(DateTime.Now.Subtract(datetime).TotalMilliseconds), null, null, appUser.UserId, dailyLogId);            
            // Appended on a new line, prefixed with the database time in the user's export date
            // format.
            BODailyDeletionLog.UpdatePreDeletionDailyLog(dailyLogId, $"{Environment.NewLine}{Database.GetDatabaseTime().ToString(appUser.ResourceString("AdminTool.Grid.ExportDateFormatString"))} - {actionDescription}"); 
            return result;
        }

        #endregion Status Restoration


        #region Status deletion
        /// <summary>
        /// Delete statuses in all users in given mandator
        /// </summary>
        public static void PhysicallyDeleteStatuses(Mandator mandator)
        {
            // Follows the same per-status pattern as pre-deletion, but with a threshold in days
            // and DeletionType.Deletion, and with no transaction, no detail rows and no cache
            // invalidation.
            var startTime = Database.GetDatabaseTime();
            var errorLog = new StringBuilder();
            int errorState = 0;
            var statusesBePhysicallyDeleted = new List<Guid>();

            var statusesToBePhysicallyDeleted = GetStatusesToBePhysicallyDeleted(mandator.Id, mandator.DeleteStatusPhysicalAfterDays);

            // Distinct user ids of statuses lacking an archived user; unlike pre-deletion, ids of
            // zero or below are not filtered out here.
            CreateMissingArchivedUsers(
                userIdsMissingArchiveUser: statusesToBePhysicallyDeleted.Where(s => !s.ArchivedUserId.HasValue).Select(s => s.UserId).Distinct().ToList(),
                currentOperation: "physical deletion");

            foreach (var status in statusesToBePhysicallyDeleted)
            {
                try
                {
                    var manager = new DBStatusDeletionManager(new StatusContextData(status), DBStatusDeletionManager.ActionType.Deletion);
                    var result = manager.Execute();
                    
                    if (result.Success)
                    {
                        log.InfoFormat("Status '{0}' for user '{1}' was physically deleted", status.StatusId, status.UserName);
                        statusesBePhysicallyDeleted.Add(status.StatusId);
                    }
                    else
                    {
                        throw new Exception(result.Error);
                    }                    
                }
                catch (Exception e)
                {
                    log.Warn($"Could not pysically delete status {status.StatusId} in mandator {mandator.Name} for user {status.UserName} ({status.UserId})", e);
                    errorLog.AppendFormat("Could not pysically delete status {0} in mandator {1} for user {2} ({3})", status.StatusId, mandator.Name, status.UserId, e.Message).AppendLine();
                    errorState = 1;
                }
            }

            var endTime = Database.GetDatabaseTime();
            errorLog.AppendFormat("{0} - {1} from {2} statuses physically deleted", Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString")), statusesBePhysicallyDeleted.Count, statusesToBePhysicallyDeleted.Count);
            // The daily log is written with the Deletion type; its returned id is not used.
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.Deletion, startTime, endTime, statusesBePhysicallyDeleted.Count, errorLog.ToString(), errorState);
        }

        /// <summary>
        /// Get all statuses to be deleted for a specific mandator
        /// </summary>
        public static List<StatusDeletionInfo> GetStatusesToBePhysicallyDeleted(Guid mandator_id, int deleteStatusPhysicalAfterDays)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                return connection.Query<StatusDeletionInfo>(sql: "sp_GetStatusesToBePhysicallyDeleted",
                    param: new { mandator_id, deleteStatusPhysicalAfterDays },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure).ToList();
            }
        }

        #endregion Status deletion

        #region Common

        /// <summary>
        /// Keeps only retention periods, in years, longer than the longest recertification or
        /// requalification span. With spans of 24 and 18 months the limit is 24: a value of 2 gives
        /// 24 months, not more than 24, so it is dropped, while 3 gives 36 and is kept. If neither
        /// span is given and the period type is not Yearly, the list comes back unchanged.
        /// </summary>
        public static List<int> AllowedStatusDeleteAfterYears(
            List<int> allStatusDeleteAfterYears,
            int? recertificationSpanMonths,
            int? requalificationSpanMonths,
            BOCreditPoints.RequalificationType requalificationPeriodType)
        {
            if (allStatusDeleteAfterYears == null) throw new ArgumentNullException(nameof(allStatusDeleteAfterYears));

            if (!recertificationSpanMonths.HasValue && !requalificationSpanMonths.HasValue && requalificationPeriodType != BOCreditPoints.RequalificationType.Yearly)
            {
                return allStatusDeleteAfterYears;
            }

            if (requalificationPeriodType == BOCreditPoints.RequalificationType.Yearly)
            {
                // A Yearly period replaces any given requalification span with 23 months, so a
                // value of 2 (24 months) passes unless the recertification span is longer.
                requalificationSpanMonths = 23;
            }

            return allStatusDeleteAfterYears.Where(y => y * 12 > Math.Max(recertificationSpanMonths ?? 0, requalificationSpanMonths ?? 0)).ToList();
        }

        /// <summary>
        /// Creates archived users for all given ids in one procedure call; a null list becomes
        /// empty, and the same rule as above applies, where a nonzero return from Execute means
        /// failure.
        /// </summary>
        public static bool CreateArchivedUsers(List<int> userIds)
        {            
            var procedureName = "sp_CreateArchivedUsers";
            var paramsList = new List<SqlParameter>();

            userIds = userIds ?? new List<int>();            
            var paramUserIds = DbUtil.Param("@user_ids", userIds);
            paramsList.Add(paramUserIds);

            using (var dbAccess = new DbAccess())
            {
                if (dbAccess.Execute(procedureName, paramsList) != 0)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing for an empty list; a null list throws on Count. currentOperation only
        /// labels the log messages.
        /// </summary>
        public static void CreateMissingArchivedUsers(List<int> userIdsMissingArchiveUser, string currentOperation)
        {
            if (userIdsMissingArchiveUser.Count > 0)
            {
                if (CreateArchivedUsers(userIdsMissingArchiveUser))
                {
                    log.InfoFormat("Created '{0}' archived users for status {1}", userIdsMissingArchiveUser.Count, currentOperation);
                }
                else
                {
                    log.WarnFormat("Creating archived users for status {0} failed!", currentOperation);
                }
            }
        }
        #endregion Common

        #region Filters

        /// <summary>
        /// Returns one batch of (item id, title) pairs for the title filter, optionally limited to
        /// one daily log, with paging by offset and batchSize.
        /// </summary>
        public static List<Tuple<Guid, string>> GetItemTitleFilterValues(int? dailyLog_id, string filterText, int offset, int batchSize)
        {
            // Turns the typed text into a wildcard pattern for the procedure's title parameter.
            filterText = DbUtil.WildcardSearch(filterText, false, true, true);

            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                // With splitOn "title", Dapper maps the columns before "title" to the Guid and the
                // columns from "title" onward to the string.
                var query = connection.Query(
                    map: (Guid id, string title) => new Tuple<Guid, string>(id, title),
                    param: new
                    {
                        dailyLog_id = dailyLog_id,
                        title = filterText,
                        offset = offset,
                        batchSize = batchSize
                    },
                    splitOn: "title",
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure,
                    sql: "sp_GetItemTitlesForPreDeletionFilter");

                return query.ToList();
            }
        }

        #endregion Filters
        /// <summary>
        /// A read-only list of seven item types; AsReadOnly stops callers from changing it through
        /// this field.
        /// </summary>
        public static readonly IReadOnlyCollection<ItemType> ItemTypesSupportingStatusDeletion = new[] {
                ItemType.Course,
                ItemType.CreditPoint,
                ItemType.Recertification,
                ItemType.DocumentAcknowledgement,
                ItemType.TCT,
                ItemType.WBT,
                ItemType.Test
            }.ToList().AsReadOnly();
    }
}
