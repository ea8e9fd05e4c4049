using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;
using log4net;
using Veldabex.Core;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects.WaitingListAdvancement
{
    /// <summary>
    /// Books users from the waiting list of a training whose waiting list is advanced
    /// automatically into seats that have become free, first come first served.
    /// </summary>
    public static class WaitingListAdvancementBooking
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(WaitingListAdvancementBooking));

        // Booked, invited and invitation acknowledged hold a seat (BOTraining.BookingStatus names).
        private static readonly string[] SeatHoldingStatusCodes = { "S30_BOOKED", "S50_INVITED", "S55_INVITATION_ACKNOWLEDGED" };
        private const string WaitingStatusCode = "S27_IS_WAITING";

        static WaitingListAdvancementBooking()
        {
            // The rows are read by the column names of their ColumnNameAttribute.
            foreach (var type in new[] { typeof(UserTrainingStatus), typeof(TrainingUsersOnWaitList) })
            {
                SqlMapper.SetTypeMap(type, new CustomPropertyTypeMap(type, (t, column) => t.GetProperties().FirstOrDefault(p =>
                    string.Equals(p.GetCustomAttribute<ColumnNameAttribute>()?.CustomName, column, StringComparison.OrdinalIgnoreCase))));
            }
        }

        /// <summary>
        /// Offers the seats a deleted user held in future trainings to their waiting lists; the
        /// trainings are read from the statuses the user had when deleted.
        /// </summary>
        public static Result ExecuteForDeletedUser(int userId, Guid mandatorId)
        {
            List<UserTrainingStatus> statuses;
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                statuses = connection.Query<UserTrainingStatus>("sp_GetDeletedUserTrainingStatuses",
                    new { user_id = userId, mandator_id = mandatorId },
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout).ToList();
            }

            var errors = new List<string>();
            foreach (var trainingId in statuses
                .Where(s => s.IsWaitingListAutomaticallyAdvanced && SeatHoldingStatusCodes.Contains(s.StatusCode))
                .Select(s => s.Training_id).Distinct())
            {
                var result = ExecuteForNewSeats(trainingId, string.Format("deletion of user {0}", userId), mandatorId);
                if (result.Failure)
                    errors.Add(result.Error);
            }

            return errors.Count == 0 ? Result.Ok() : Result.Fail(string.Join(Environment.NewLine, errors));
        }

        /// <summary>
        /// Books the waiting users of the training in the order they joined the waiting list. The
        /// procedure books a user only while a seat is free for the user's booking unit, so a user
        /// who finds none does not stop the users behind.
        /// </summary>
        public static Result ExecuteForNewSeats(Guid ItemId, string initiatedBy, Guid MandatorId, int? ExecutingUserId = null)
        {
            List<TrainingUsersOnWaitList> waitingUsers;
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                waitingUsers = connection.Query<TrainingUsersOnWaitList>("sp_GetTrainingUsersOnWaitList",
                        new { training_id = ItemId, mandator_id = MandatorId },
                        commandType: CommandType.StoredProcedure,
                        commandTimeout: Database.CommandTimeout)
                    .Where(u => u.StatusCode == WaitingStatusCode)
                    .OrderBy(u => u.ActionTime)
                    .ToList();

                var errors = new List<string>();
                int booked = 0;
                foreach (var user in waitingUsers)
                {
                    try
                    {
                        var param = new DynamicParameters(new
                        {
                            training_id = ItemId,
                            user_id = user.UserId,
                            mandator_id = user.MandatorId,
                            organisationUnit_id = user.BookingOrganisationUnitId,
                            hybridParticipation = user.HybridParticipation == 0 ? (int?)null : (int)user.HybridParticipation,
                            actionBy_user_id = ExecutingUserId
                        });
                        param.Add("@returnValue", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
                        connection.Execute("sp_SaveWaitingListAdvancement", param,
                            commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout);

                        if (param.Get<int>("@returnValue") == (int)DbAccess.ReturnCode.Success)
                        {
                            booked++;
                            log.InfoFormat("User {0} booked from the waiting list of training '{1}' ({2})", user.UserId, ItemId, initiatedBy);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(string.Format("Could not book user {0} from the waiting list of training '{1}' ({2})", user.UserId, ItemId, initiatedBy), e);
                        errors.Add(string.Format("User {0}, training {1}: {2}", user.UserId, ItemId, e.Message));
                    }
                }

                log.InfoFormat("Waiting list of training '{0}' advanced after {1}: {2} of {3} waiting users booked", ItemId, initiatedBy, booked, waitingUsers.Count);
                return errors.Count == 0 ? Result.Ok() : Result.Fail(string.Join(Environment.NewLine, errors));
            }
        }
    }
}
