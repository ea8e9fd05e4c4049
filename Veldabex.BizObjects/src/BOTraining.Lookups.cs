using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.TrainingActions;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public partial class BOTraining
    {
        /// <summary>
        /// The training event's basic row (title, startDate, endDate, bufferBefore, bufferAfter,
        /// location, trainingTitle_id, organizer_id, workflow, mandator_id ...), or null.
        /// </summary>
        public static DataRow GetTrainingBasic(Guid mandator_id, Guid training_id)
        {
            return FirstRow(DbUtil.SelectTable("sp_GetTrainingBasic", new SqlParameter("@mandator_id", mandator_id), new SqlParameter("@training_id", training_id)));
        }

        /// <summary>
        /// The training title's row (of the version, or the current one), or null.
        /// </summary>
        public static DataRow SelectTitle(Guid trainingTitle_id, int? version = null)
        {
            return FirstRow(DbUtil.SelectTable("sp_GetTrainingTitle", new SqlParameter("@trainingTitle_id", trainingTitle_id),
                new SqlParameter("@version", (object)version ?? DBNull.Value)));
        }

        /// <summary>
        /// The training event that a registered action (its identifier) belongs to, with the
        /// mandatorName and login of the user who created the training; null when none.
        /// </summary>
        public static DataRow GetTrainingDataFromAction(Guid actionIdentifier)
        {
            return FirstRow(DbUtil.SelectTable("sp_GetTrainingDataFromAction", new SqlParameter("@identifier", actionIdentifier)));
        }

        /// <summary>
        /// The seats of a training (or of its title) per organisation unit (id, seatCount), below
        /// the given unit; withMandators adds the seats assigned to whole mandators.
        /// </summary>
        public static DataTable GetTrainingSeatsCountOrgUnit(Guid? organisationUnit_id, Guid? training_id, Guid trainingTitle_id, AppUser currentUser, bool withMandators)
        {
            return DbUtil.SelectTable("sp_GetTrainingSeatsCountOrgUnit", new SqlParameter("@organisationUnit_id", (object)organisationUnit_id ?? DBNull.Value),
                new SqlParameter("@training_id", (object)training_id ?? DBNull.Value), new SqlParameter("@trainingTitle_id", trainingTitle_id),
                new SqlParameter("@current_user_id", currentUser.UserId), new SqlParameter("@withMandators", withMandators));
        }

        /// <summary>
        /// Per organisation unit with seats on the training: organisationUnit_id (empty for the
        /// whole mandator), parentOuWithSeats_id, seatCount and bookedUserCount.
        /// </summary>
        public static DataTable GetTrainingFreeSeatsPerOrgUnits(Guid training_id, bool multiMandator)
        {
            return DbUtil.SelectTable("sp_GetTrainingFreeSeatsPerOrgUnits", new SqlParameter("@training_id", training_id),
                new SqlParameter("@multiMandator", multiMandator));
        }

        /// <summary>
        /// The status of each of the users on the training, with the organisation unit that would
        /// book them (null where none may).
        /// </summary>
        public static Result<List<TrainingActionUserStatus>> GetUsersForTrainingForValidation(Guid training_id, List<int> userIds, bool multiMandator)
        {
            return QueryStatuses("sp_GetUsersForTrainingForValidation", new
            {
                training_id,
                userIds = userIds.ConvertToDataTable("value").AsTableValuedParameter("dbo.typeIntList"),
                multiMandator
            });
        }

        /// <summary>
        /// The user's statuses on the training events that have not started yet.
        /// </summary>
        public static Result<List<TrainingActionUserStatus>> GetUserTrainingStatusesInTheFuture(int user_id)
        {
            return QueryStatuses("sp_GetUserTrainingStatusesInTheFuture", new { user_id });
        }

        private static Result<List<TrainingActionUserStatus>> QueryStatuses(string procedureName, object parameters)
        {
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    return Result.Ok(connection.Query<TrainingActionUserStatus>(procedureName, parameters,
                        commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList());
                }
            }
            catch (SqlException e)
            {
                log4net.LogManager.GetLogger(typeof(BOTraining)).Error(string.Format("SQL Exception occurred when executing '{0}'", procedureName), e);
                return Result.Fail<List<TrainingActionUserStatus>>(string.Format("SQL Exception occurred when executing '{0}'", procedureName));
            }
        }

        private static DataRow FirstRow(DataTable table)
        {
            return table.Rows.Count > 0 ? table.Rows[0] : null;
        }
    }
}
