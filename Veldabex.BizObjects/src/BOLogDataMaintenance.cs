/*
 * Deletes old login-session and action-log rows for one mandator and records each run in the daily
 * deletion log. Each public method reads the retention months from the mandator's settings and
 * skips the run when that value is below 1. Otherwise a stored procedure picks the expired
 * entries, and each entry is deleted on its own through DBDeletionManager. A failure on one entry
 * is logged, added to the run's text and sets status to 1, but the loop goes on. At the end the
 * text, counts, status and database start and end times go to
 * BODailyDeletionLog.SavePreDeletionDailyLog, and the deleted ids are returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Deletion;
using Veldabex.BizObjects.Deletion.EntryActions;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.Core;
using Veldabex.DataAccess;
using Dapper;

namespace Veldabex.BizObjects
{
    public class BOLogDataMaintenance
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOLogDataMaintenance));

        /// <summary>
        /// Row shape for the to-be-deleted queries. Dapper fills the properties by matching column
        /// names, and a nullable id left null means there is no linked row of that kind.
        /// </summary>
        private class DeleteEntryReference<T>
        {
            public int UserId { get; set; }

            public string UserName { get; set; }

            public T Id { get; set; }

            public Guid? ExchangerLogId { get; set; }

            public Guid? ErrorFileId { get; set; }

            public Guid? FileId { get; set; }

            public Guid? LogFileId { get; set; }
            public Guid? ActionLogFileId { get; set; }
        }

        /// <summary>
        /// Asks the procedure for the mandator's login entries older than deleteAfterMonths. ToList
        /// materializes the rows before the connection is disposed.
        /// </summary>
        private static List<DeleteEntryReference<Guid>> RetrieveLoginData(Guid mandator_id, int deleteAfterMonths)
        {
            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                return connection.Query<DeleteEntryReference<Guid>>(
                    "sp_GetUserLoginToBeDeleted",
                    new
                    {
                        mandator_id,
                        deleteAfterMonths
                    },
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        /// <summary>
        /// Same as RetrieveLoginData but for action log entries, whose rows can also carry
        /// exchanger log and file ids.
        /// </summary>
        private static List<DeleteEntryReference<Guid>> RetrieveActionLogData(Guid mandator_id, int deleteAfterMonths)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();

                return connection.Query<DeleteEntryReference<Guid>>(
                    "sp_GetActionLogToBeDeleted",
                    new
                    {
                        mandator_id,
                        deleteAfterMonths
                    },
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        /// <summary>
        /// Returns the ids of the removed login session rows. The list is empty both when the run
        /// is skipped and when nothing was found.
        /// </summary>
        public static List<Guid> DeleteLoginData(Mandator mandator)
        {
            // Start and end both come from the database clock, not from the clock of the machine
            // running the job.
            var preDeleteStart = Database.GetDatabaseTime();
            var log = "";
            var deletedEntriesList = new List<Guid>();
            int status = 0;
            var deleteAfterMonths = mandator.VeldabexSettings.Jobs.DataDeletion.LogsTimeFrameMonths(LogDataDeletionSettings.LogDataEnum.Login);

            // A value of 0 or below switches login deletion off for this mandator, and no daily
            // log record is written in that case.
            if (deleteAfterMonths < 1)
            {
                BOLogDataMaintenance.log.Info(String.Format("DeleteLogDataJob -> Mandator '{0}' will be ignored for deleting '{1}' data due of configuration value!",
                    mandator.Name, LogDataDeletionSettings.LogDataEnum.Login.ToString().ToUpper()));
                return deletedEntriesList;
            }

            var entriesToDelete = RetrieveLoginData(mandator.Id, deleteAfterMonths);

            // This is informational only. The loop below then does nothing, and a record reading 0
            // from 0 is still saved.
            if (entriesToDelete.Count == 0)
            {
                BOLogDataMaintenance.log.Info(String.Format("DeleteLogDataJob -> Mandator '{0}' no items to be deleted!", mandator.Name));
            }

            foreach (var entryId in entriesToDelete)
            {
                try
                {
                    var entryActions = new List<IEntryAction<string>>();
                    // Each entry is deleted in its own DBDeletionManager run, so one failing row
                    // does not stop the others.
                    entryActions.Add(new DeleteTableEntryAction("tblStatsPlatformSessions", null, new List<string> { String.Format("id='{0}'", entryId.Id) }));

                    var dbDeletionManager = new DBDeletionManager(entryActions, false);
                    var result = dbDeletionManager.Execute();

                    if (result.Success)
                    {
                        BOLogDataMaintenance.log.InfoFormat("LOGIN data '{0}' for user '{1}' deleted!", entryId.Id, entryId.UserName);
                        deletedEntriesList.Add(entryId.Id);
                    }
                    else
                    {
                        // Turns an unsuccessful result into an exception so that it goes through
                        // the same catch as thrown errors.
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    BOLogDataMaintenance.log.Warn(String.Format("Could not delete LOGIN data {0} in mandator {1} for user {2} ({3})", entryId.Id, mandator.Name, entryId.UserName, entryId.UserId), ex);
                    log += String.Format("Could not delete LOGIN data {0} in mandator {1} for user ({2}). Exception: {3}", entryId.Id, mandator.Name, entryId.UserId, ex.Message) + Environment.NewLine;
                    // Any single failure marks the whole run with status 1; status stays 0 only
                    // when every entry was deleted.
                    status = 1;
                }
            }
            // The end time is taken before the summary line is built, and the summary's own
            // timestamp comes from a separate database time call.
            var preDeleteEnd = Database.GetDatabaseTime();

            // The summary line follows any per-entry error lines, e.g. 3 of 5 entries deleted
            // gives '... - 3 from 5 user login entries deleted'. Because this line is always
            // added, the saved log is never empty and @log is always sent.
            log += String.Format("{0} - {1} from {2} user login entries deleted", Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString")), deletedEntriesList.Count, entriesToDelete.Count);
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.LoginLog,
                preDeleteStart, preDeleteEnd, deletedEntriesList.Count, log, status);

            return deletedEntriesList;
        }

        /// <summary>
        /// Follows the same flow as DeleteLoginData, but builds the run text in a StringBuilder and
        /// removes several rows per entry.
        /// </summary>
        public static List<Guid> DeleteActionLogData(Mandator mandator)
        {
            var preDeleteStart = Database.GetDatabaseTime();
            var log = new System.Text.StringBuilder();
            var deletedEntriesList = new List<Guid>();
            int status = 0;
            var deleteAfterMonths = mandator.VeldabexSettings.Jobs.DataDeletion.LogsTimeFrameMonths(LogDataDeletionSettings.LogDataEnum.ActionLog);

            if (deleteAfterMonths < 1)
            {
                BOLogDataMaintenance.log.Info(String.Format("DeleteActionLogData -> Mandator '{0}' will be ignored for deleting '{1}' data due of configuration value!",
                    mandator.Name, LogDataDeletionSettings.LogDataEnum.ActionLog.ToString().ToUpper()));
                return deletedEntriesList;
            }

            var entriesToDelete = RetrieveActionLogData(mandator.Id, deleteAfterMonths);

            if (entriesToDelete.Count == 0)
            {
                BOLogDataMaintenance.log.Info(String.Format("DeleteActionLogData -> Mandator '{0}' no items to be deleted!", mandator.Name));
            }

            foreach (var entryId in entriesToDelete)
            {
                try
                {
                    var entryActions = new List<IEntryAction<string>>();

                    // The exchanger log row comes first in the list, then the action log row
                    // itself, then each file row the entry references. All of them go to one
                    // DBDeletionManager.Execute call and are judged by a single result.
                    if (entryId.ExchangerLogId.HasValue)
                        entryActions.Add(new DeleteTableEntryAction("tblQualificationExchangerLogs", null, new List<string>
                        {
                            String.Format("id='{0}'", entryId.ExchangerLogId)
                        }));
                    entryActions.Add(new DeleteTableEntryAction("tblActionLog", null, new List<string> { String.Format("id='{0}'", entryId.Id) }));

                    // Up to four tblFiles rows can be removed per entry, one action for each
                    // non-null file id.
                    if (entryId.FileId.HasValue)
                        entryActions.Add(new DeleteTableEntryAction("tblFiles", null, new List<string>
                        {
                            String.Format("id='{0}'", entryId.FileId)
                        }));
                    if (entryId.LogFileId.HasValue)
                        entryActions.Add(new DeleteTableEntryAction("tblFiles", null, new List<string>
                        {
                            String.Format("id='{0}'", entryId.LogFileId)
                        }));
                    if (entryId.ErrorFileId.HasValue)
                        entryActions.Add(new DeleteTableEntryAction("tblFiles", null, new List<string>
                        {
                            String.Format("id='{0}'", entryId.ErrorFileId)
                        }));
                    if (entryId.ActionLogFileId.HasValue)
                        entryActions.Add(new DeleteTableEntryAction("tblFiles", null, new List<string>
                        {
                            String.Format("id='{0}'", entryId.ActionLogFileId)
                        }));

                    // The second argument is the deferConstraints flag, passed as false here.
                    var dbDeletionManager = new DBDeletionManager(entryActions, false);
                    var result = dbDeletionManager.Execute();

                    if (result.Success)
                    {
                        BOLogDataMaintenance.log.InfoFormat("ACTION_LOG data '{0}' for user '{1}' deleted!", entryId.Id, entryId.UserName);
                        deletedEntriesList.Add(entryId.Id);
                    }
                    else
                    {
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    BOLogDataMaintenance.log.Warn(String.Format("Could not delete ACTION_LOG data {0} in mandator {1} for user {2} ({3})", entryId.Id, mandator.Name, entryId.UserName, entryId.UserId), ex);
                    log.AppendFormat("Could not delete ACTION_LOG data {0} in mandator {1} for user ({2}). Exception: {3}", entryId.Id, mandator.Name, entryId.UserId, ex.Message).AppendLine();
                    // As with logins, one failed entry sets status to 1, but the loop continues
                    // with the next entry.
                    status = 1;
                }
            }
            var preDeleteEnd = Database.GetDatabaseTime();

            log.AppendFormat("{0} - {1} from {2} action log entries deleted", Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString")), deletedEntriesList.Count, entriesToDelete.Count);
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.ActionLog,
                preDeleteStart, preDeleteEnd, deletedEntriesList.Count, log.ToString(), status);

            return deletedEntriesList;
        }
    }
}
