using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Veldabex.BizObjects.Deletion;
using Veldabex.BizObjects.Deletion.EntryActions;
using Veldabex.BizObjects.Deletion.Interfaces;
using Veldabex.Core;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.StatusDeletion
{
    /// <summary>
    /// Pre-deletes (moves to the user's archive user, out of the user's sight), restores (moves
    /// back to the original user) or physically deletes one status together with its session,
    /// certificate and education time, in one transaction.
    /// </summary>
    public class DBStatusDeletionManager
    {
        public enum ActionType
        {
            PreDeletion,
            Restore,
            Deletion
        }

        private readonly StatusContextData statusContext;
        private readonly ActionType actionType;

        public DBStatusDeletionManager(StatusContextData statusContext, ActionType actionType)
        {
            this.statusContext = statusContext ?? throw new ArgumentNullException(nameof(statusContext));
            this.actionType = actionType;
        }

        public Result Execute()
        {
            int? archivedUserId = statusContext.ArchivedUserId;
            if (actionType != ActionType.Restore && !archivedUserId.HasValue)
            {
                // The status data may have been read before the archive users were created.
                archivedUserId = GetArchivedUserId(statusContext.OriginalUserId);
                if (!archivedUserId.HasValue)
                    return Result.Fail("User {0} has no archive user.", statusContext.OriginalUserId);
            }

            string procedureName;
            switch (actionType)
            {
                case ActionType.PreDeletion:
                    procedureName = "sp_SaveStatusPreDeletion";
                    break;
                case ActionType.Restore:
                    procedureName = "sp_SaveStatusRestoration";
                    break;
                default:
                    procedureName = "sp_DeleteStatusPhysical";
                    break;
            }

            var entryActions = new List<IEntryAction<string>>
            {
                ProcedureCall(procedureName, StatusParameters(statusContext, archivedUserId))
            };

            // Erasing removes rows of several related tables, so the foreign keys are checked
            // after the procedure has finished.
            return new DBDeletionManager(entryActions, deferConstraints: actionType == ActionType.Deletion).Execute();
        }

        /// <summary>
        /// The status's parameters; the session is only passed with the latest status of the
        /// session, because an older status shares it with a later one that stays.
        /// </summary>
        internal static List<SqlParameter> StatusParameters(StatusContextData context, int? archivedUserId)
        {
            return new List<SqlParameter>
            {
                new SqlParameter("@status_id", SqlDbType.UniqueIdentifier) { Value = context.StatusId },
                new SqlParameter("@user_id", SqlDbType.Int) { Value = context.OriginalUserId },
                new SqlParameter("@archivedUser_id", SqlDbType.Int) { Value = (object)archivedUserId ?? DBNull.Value },
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = context.ItemId },
                new SqlParameter("@itemType_id", SqlDbType.Int) { Value = (int)context.ItemType },
                new SqlParameter("@isExternal", SqlDbType.Bit) { Value = context.IsExternal },
                new SqlParameter("@startDate", SqlDbType.DateTime) { Value = context.StartDate },
                new SqlParameter("@session_id", SqlDbType.UniqueIdentifier) { Value = context.IsLatestStatusForSession && context.SessionId.HasValue ? (object)context.SessionId.Value : DBNull.Value },
                new SqlParameter("@certificate_id", SqlDbType.UniqueIdentifier) { Value = (object)context.CertificateId ?? DBNull.Value },
                new SqlParameter("@educationTime_id", SqlDbType.UniqueIdentifier) { Value = (object)context.EducationTimeId ?? DBNull.Value }
            };
        }

        /// <summary>
        /// Calls the procedure with the parameters by name; a return value other than 0 raises an
        /// error, so the deletion manager rolls the run back.
        /// </summary>
        internal static CustomSqlEntryAction ProcedureCall(string procedureName, List<SqlParameter> parameters)
        {
            var sql = string.Format("DECLARE @returnCode int; EXEC @returnCode = {0} {1}; IF @returnCode <> 0 RAISERROR('{0} returned %d.', 16, 1, @returnCode);",
                procedureName, string.Join(", ", parameters.Select(p => p.ParameterName + " = " + p.ParameterName)));
            return new CustomSqlEntryAction(sql, parameters.ToArray());
        }

        private static int? GetArchivedUserId(int userId)
        {
            using (var dbAccess = new DbAccess())
            {
                return CommonHelper.GetInt(dbAccess.ExecuteScalar("sp_GetArchivedUser", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", SqlDbType.Int) { Value = userId }
                }));
            }
        }
    }
}
