/*
 * Deletes a mandator's resigned users once the configured number of months has passed and records
 * the run in the daily deletion log. A stored procedure supplies the user ids. Each user is
 * removed by running sp_DeleteUser through DBDeletionManager with deferred constraints, and
 * waiting-list advancement is triggered for that user after a successful deletion. Failures are
 * logged per user and set status to 1 without stopping the loop, and the ids that were deleted are
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Configuration;
using Veldabex.BizObjects.Deletion;
using Veldabex.BizObjects.Deletion.EntryActions;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.BizObjects.WaitingListAdvancement;
using Veldabex.Core;
using Veldabex.DataAccess;
using Dapper;

namespace Veldabex.BizObjects
{
    public class BOResignedUsersMaintenance
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOResignedUsersMaintenance));

        /// <summary>
        /// Returns user ids only; the procedure decides which users count as resigned and past the
        /// time frame.
        /// </summary>
        private static List<int> RetrieveResignedUsers(Guid mandator_id, int deleteAfterMonths)
        {
            using (var connection = Veldabex.DataAccess.Database.CreateConnection())
            {
                connection.Open();

                return connection.Query<int>(
                    "sp_GetResignedUsersToBeDeleted",
                    new
                    {
                        mandator_id,
                        deleteAfterMonths
                    },
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        public static List<int> DeleteResignedUsers(Mandator mandator)
        {
            var preDeleteStart = Database.GetDatabaseTime();
            var log = "";
            var deletedEntriesList = new List<int>();
            var status = 0;
            var deleteAfterMonths = mandator.VeldabexSettings.Jobs.DataDeletion.UserTimeFrameMonths();

            // A value of 0 or below turns the deletion off, and no daily log record is written
            // then.
            if (deleteAfterMonths < 1)
            {
                BOResignedUsersMaintenance.log.Info(String.Format("DeleteResignedUsers -> Mandator '{0}' will be ignored for deleting resigned users due of configuration value!", mandator.Name));
                return deletedEntriesList;
            }

            var entriesToDelete = RetrieveResignedUsers(mandator.Id, deleteAfterMonths);

            if (entriesToDelete.Count == 0)
            {
                BOResignedUsersMaintenance.log.Info(String.Format("DeleteResignedUsers -> Mandator '{0}' no items to be deleted!", mandator.Name));
            }

            foreach (var entryId in entriesToDelete)
            {
                try
                {
                    var entryActions = new List<IEntryAction<string>>();

                    // The user id and a 0 or 1 flag are formatted into the EXEC text. The flag is
                    // read from a new VeldabexSettings built from the mandator's settings for each
                    // user.
                    entryActions.Add(new CustomSqlEntryAction($"EXEC sp_DeleteUser " +
                        $" @user_id = {entryId}," +
                        $" @trainerTeamsLinkFeatureEnabled = {(new VeldabexSettings(mandator.GetSetting).AdminTool.DefaultValues.TrainerTeamsLinkEnabled ? 1 : 0)}"));

                    var dbDeletionManager = new Deletion.DBDeletionManager(entryActions, deferConstraints: true);
                    var result = dbDeletionManager.Execute();

                    if (result.Success)
                    {
                        // Runs only after the user was deleted. If it throws, the catch below
                        // records the user as failed and leaves the id out of the returned list.
                        WaitingListAdvancementBooking.ExecuteForDeletedUser(entryId, mandator.Id);

                        BOResignedUsersMaintenance.log.InfoFormat("Resigned user '{0}' deleted", entryId);
                        deletedEntriesList.Add(entryId);
                    }
                    else
                    {
                        throw new Exception(result.Error);
                    }
                }
                catch (Exception ex)
                {
                    BOResignedUsersMaintenance.log.Warn(String.Format("Could not delete resigned user {0} in mandator {1}.", entryId, mandator.Name), ex);
                    log += String.Format("Could not delete resigned user {0} in mandator {1}. Exception: {2}", entryId, mandator.Name, ex.Message) + Environment.NewLine;
                    // A single failure marks the whole run with status 1.
                    status = 1;
                }
            }
            var preDeleteEnd = Database.GetDatabaseTime();

            // The summary, e.g. '... - 2 from 2 resigned users deleted', is always appended, so
            // the saved log text is never empty.
            log += String.Format("{0} - {1} from {2} resigned users deleted", Database.GetDatabaseTime().ToString(mandator.ResourceString("AdminTool.Grid.ExportDateFormatString")), deletedEntriesList.Count, entriesToDelete.Count);
            BODailyDeletionLog.SavePreDeletionDailyLog(mandator.Id, BODailyDeletionLog.DeletionType.UserDeletion,
                preDeleteStart, preDeleteEnd, deletedEntriesList.Count, log, status);

            return deletedEntriesList;
        }
    }
}
