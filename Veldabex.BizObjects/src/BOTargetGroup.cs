/*
 * Reads and writes target group data through stored procedures by two routes: the DbAccess wrapper
 * for DataTable and DataSet results, and Dapper on a connection from Database for typed results.
 * Static methods handle lookups, curriculum assignment, managers, authorised users and assignment
 * rules. The rule save methods run on the caller's SqlTransaction, so a rule, its target groups,
 * conditions, query nodes and user conditions can be committed or rolled back together. The
 * instance methods implement ITargetGroupData. They stage temporary versions of a group and its
 * organisation unit permissions through DbVersionData, write the new version back into the passed
 * DTO, and remove such versions by versioning id and version.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Target groups: their managers, organisation unit permissions, curricula and the assignment
    /// rules that fill them.
    /// </summary>
    public class BOTargetGroup : ITargetGroupData
    {
        /// <summary>
        /// This logger is used only to record the SqlException in
        /// GetAssignedOrganisationUnitsPermissions.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOTargetGroup));

        /// <summary>
        /// A user who manages a target group.
        /// </summary>
        public class TargetGroupManager
        {
            /// <summary>
            /// The manager's user id, read from the user_id column.
            /// </summary>
            public int Id { get; set; }

            public string Name { get; set; }
        }

        /// <summary>
        /// The target group's row, or null where there is none.
        /// </summary>
        public static DataRow SelectByID(string targetGroup_id)
        {
            using (var db = new DbAccess())
            {
                // The id arrives as a string and is converted with CommonHelper.GetInt before it
                // is passed as the procedure parameter.
                DataSet ds = db.GetDataSetRows("sp_GetTargetGroup", new List<SqlParameter> { new SqlParameter("@targetGroup_id", CommonHelper.GetInt(targetGroup_id)) });
                // Returns null when there is no data set, no table or no row. When several rows
                // come back, only the first is used.
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
        }

        /// <summary>
        /// The mandator's target groups (id, title) that the user belongs to and whose curricula
        /// hold the test.
        /// </summary>
        public static DataTable SelectByTestID(Guid test_id, Guid mandator_id, int user_id)
        {
            using (var db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetTargetGroupsByTest", new List<SqlParameter>
                {
                    new SqlParameter("@test_id", test_id),
                    new SqlParameter("@mandator_id", mandator_id),
                    new SqlParameter("@user_id", user_id)
                });
                // Returns null rather than an empty table when no data comes back, so callers must
                // check for null.
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        /// <summary>
        /// The target groups of a curriculum (id, title); with onlyAssigned false also those the
        /// user may still assign, with allTargetGroups the user's own authorisation is ignored.
        /// </summary>
        public static DataTable SelectByEduOfferID(string eduOffer_id, bool onlyAssigned, AppUser currentUser, bool allTargetGroups)
        {
            using (var db = new DbAccess())
            {
                // The mandator and the acting user both come from currentUser, so it must not be
                // null. The curriculum id string is converted to a Guid first.
                DataSet ds = db.GetDataSetRows("sp_GetEduOfferTargetGroups", new List<SqlParameter>
                {
                    new SqlParameter("@eduOffer_id", CommonHelper.GetGuid(eduOffer_id)),
                    new SqlParameter("@onlyAssigned", onlyAssigned),
                    new SqlParameter("@mandator_id", currentUser.MandantId),
                    new SqlParameter("@currentUser_id", currentUser.UserId),
                    new SqlParameter("@allTargetGroups", allTargetGroups)
                });
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        /// <summary>
        /// Removes and adds target groups of a curriculum, each given as a comma-separated id list.
        /// 0 is success, 1 an invalid target group, 2 an invalid curriculum; any other value is the
        /// procedure's error.
        /// </summary>
        public static int ApplyTargetGroupsToCurriculum(string eduOffer_id, string removedTargetGroup_ids, string addedTargetGroup_ids)
        {
            using (var db = new DbAccess())
            {
                // The procedure's return code is passed through unchanged. The comma-separated id
                // lists go to the procedure as raw strings, and the procedure splits them.
                return db.Execute("sp_ApplyTargetGroupsToCurriculum", new List<SqlParameter>
                {
                    new SqlParameter("@eduOffer_id", eduOffer_id),
                    new SqlParameter("@removedTargetGroup_ids", removedTargetGroup_ids),
                    new SqlParameter("@addedTargetGroup_ids", addedTargetGroup_ids)
                });
            }
        }

        /// <summary>
        /// The permission each organisation unit holds on a target group, optionally for a version.
        /// </summary>
        public static Result<Dictionary<Guid, Right>> GetAssignedOrganisationUnitsPermissions(int targetGroupId, Guid mandatorId, int? version = null)
        {
            const string storedProcedure = "sp_GetAssignedTargetGroupOrganisationUnitsPermissions";
            // Only SqlException is caught and turned into a failed Result. Any other exception
            // propagates to the caller.
            try
            {
                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    // Dapper turns the anonymous object's properties into @targetGroupId,
                    // @mandatorId and @version, and a null version is sent as a database null.
                    // Each row's integer permission is cast to Right. ToDictionary throws if an
                    // organisation unit appears twice, so the procedure must return one row per
                    // unit.
                    return Result.Ok(connection.Query(storedProcedure, new { targetGroupId, mandatorId, version }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                        .ToDictionary(row => CommonHelper.GetGuid((object)row.organisationUnit_id), row => (Right)(int)row.permission));
                }
            }
            catch (SqlException ex)
            {
                log.Error($"SqlException calling {storedProcedure}", ex);
                // The caller gets a generic message, and the SQL details stay in the log.
                return Result.Fail<Dictionary<Guid, Right>>($"SqlException occurred calling {storedProcedure}, check the log for details.");
            }
        }

        /// <summary>
        /// The managers of a target group (user_id, name).
        /// </summary>
        public static DataTable GetTargetGroupManagers(int targetGroupId)
        {
            using (var db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetTargetGroupManagers", new List<SqlParameter> { new SqlParameter("@targetGroup_id", targetGroupId) });
                // Returns an empty table instead of null, which lets GetTargetGroupManagersList
                // enumerate the rows without a check.
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            }
        }

        public static List<TargetGroupManager> GetTargetGroupManagersList(int targetGroupId)
        {
            // The name column is optional, and Name stays null when the table lacks it. The
            // user_id cast throws if the column holds a database null.
            return GetTargetGroupManagers(targetGroupId).Rows.Cast<DataRow>()
                .Select(row => new TargetGroupManager { Id = (int)row["user_id"], Name = row.Table.Columns.Contains("name") ? row["name"].ToString() : null })
                .ToList();
        }

        public static void ApplyAuthorizedUserToTargetGroup(int userId, int targetGroupId, bool isOwner)
        {
            // Runs on its own connection, outside any transaction, unlike the assignment rule save
            // methods below.
            using (var db = new DbAccess())
            {
                db.Execute("sp_ApplyAuthorizedUserToTargetGroup", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@targetGroup_id", targetGroupId),
                    new SqlParameter("@isOwner", isOwner)
                });
            }
        }

        public static void RemoveAuthorizedUserFromTargetGroup(int userId, int targetGroupId)
        {
            using (var db = new DbAccess())
            {
                db.Execute("sp_RemoveAuthorizedUserFromTargetGroup", new List<SqlParameter>
                {
                    new SqlParameter("@user_id", userId),
                    new SqlParameter("@targetGroup_id", targetGroupId)
                });
            }
        }

        /// <summary>
        /// How many other target groups of the mandator carry the title.
        /// </summary>
        public static int GetTargetGroupCount4Name(Guid mandatorId, int excludedTargetGroupId, string title)
        {
            using (var db = new DbAccess())
            {
                // The excluded id lets the group being edited leave itself out of the count. For
                // example, if groups 5 and 7 are both titled "Sales" and group 5 is edited with
                // that title, the count is 1. 0 is the fallback when the scalar cannot be read as
                // a number.
                return CommonHelper.GetInt(db.ExecuteScalar("sp_GetTargetGroupCount4Name", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandatorId),
                    new SqlParameter("@excluded_id", excludedTargetGroupId),
                    new SqlParameter("@title", title)
                }), 0);
            }
        }

        /// <summary>
        /// An assignment rule: the rule row, its target groups, their conditions, its query nodes
        /// and their user conditions, one table each.
        /// </summary>
        public static DataSet GetTargetGroupAssignmentRule(Guid ruleId)
        {
            using (var db = new DbAccess())
            {
                // The data set is returned as the procedure delivers it. Callers must rely on the
                // table order: rule, target groups, conditions, query nodes, user conditions.
                return db.GetDataSetRows("sp_GetTargetGroupAssignmentRule", new List<SqlParameter> { new SqlParameter("@rule_id", ruleId) });
            }
        }

        /// <summary>
        /// Saves an assignment rule with the SQL its query tree makes and returns its id.
        /// </summary>
        public static Guid SaveTargetGroupAssignmentRule(AppUser currentUser, Guid mandatorId, Guid? ruleId, string title, string description,
            bool isEnabled, bool exclusive, Guid? rootQueryId, string querySql, SqlTransaction transaction)
        {
            // InputOutput parameter: null for a new rule, so the procedure supplies the id; an
            // existing id is sent in and comes back.
            var id = new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.InputOutput, Value = (object)ruleId ?? DBNull.Value };
            // Not wrapped in using, because the connection and transaction stay owned by the
            // caller, who commits or rolls back.
            var db = new DbAccess(transaction.Connection, transaction);
            db.Execute("sp_SaveTargetGroupAssignmentRule", new List<SqlParameter>
            {
                id,
                new SqlParameter("@currentUser_id", currentUser.UserId),
                new SqlParameter("@mandator_id", mandatorId),
                new SqlParameter("@title", title),
                new SqlParameter("@description", (object)description ?? DBNull.Value),
                new SqlParameter("@isEnabled", isEnabled),
                new SqlParameter("@exclusive", exclusive),
                new SqlParameter("@rootQuery_id", (object)rootQueryId ?? DBNull.Value),
                new SqlParameter("@querySql", (object)querySql ?? DBNull.Value)
            });
            // The cast throws if the procedure leaves @id null, so the procedure must always set
            // it.
            return (Guid)id.Value;
        }

        public static void SaveTargetGroupAssignmentTargetGroup(Guid targetGroupId, Guid ruleId, int sort, SqlTransaction transaction)
        {
            // sort fixes the position of the target group within the rule. Saving the rule first
            // gives its id for ruleId.
            new DbAccess(transaction.Connection, transaction).Execute("sp_SaveTargetGroupAssignmentTargetGroup", new List<SqlParameter>
            {
                new SqlParameter("@targetGroup_id", targetGroupId),
                new SqlParameter("@rule_id", ruleId),
                new SqlParameter("@sort", sort)
            });
        }

        public static void SaveTargetGroupAssignmentTargetGroupCondition(Guid targetGroupId, TargetGroupCondition condition, int sort, SqlTransaction transaction)
        {
            // Optional condition fields that are null are sent as DBNull. Only sort comes from the
            // caller rather than the condition.
            new DbAccess(transaction.Connection, transaction).Execute("sp_SaveTargetGroupAssignmentTargetGroupCondition", new List<SqlParameter>
            {
                new SqlParameter("@id", condition.Id),
                new SqlParameter("@targetGroup_id", targetGroupId),
                new SqlParameter("@title", (object)condition.Title ?? DBNull.Value),
                new SqlParameter("@fieldName", (object)condition.FieldName ?? DBNull.Value),
                new SqlParameter("@fieldStart", (object)condition.FieldStart ?? DBNull.Value),
                new SqlParameter("@fieldEnd", (object)condition.FieldEnd ?? DBNull.Value),
                new SqlParameter("@sort", sort)
            });
        }

        public static void SaveTargetGroupAssignmentQuery(Guid queryId, Guid? parentId, string logicOperator, SqlTransaction transaction)
        {
            // A null parent marks the root node of the query tree. The rule refers to that root
            // through rootQueryId.
            new DbAccess(transaction.Connection, transaction).Execute("sp_SaveTargetGroupAssignmentQuery", new List<SqlParameter>
            {
                new SqlParameter("@id", queryId),
                new SqlParameter("@parent_id", (object)parentId ?? DBNull.Value),
                new SqlParameter("@logicOperator", logicOperator)
            });
        }

        public static void SaveTargetGroupAssignmentUserCondition(Guid queryId, UserCondition condition, int sort, SqlTransaction transaction)
        {
            // The field type enum is stored as its integer value. FieldName and ConditionOperator
            // are passed without a null check.
            new DbAccess(transaction.Connection, transaction).Execute("sp_SaveTargetGroupAssignmentUserCondition", new List<SqlParameter>
            {
                new SqlParameter("@id", condition.Id),
                new SqlParameter("@query_id", queryId),
                new SqlParameter("@fieldName", condition.FieldName),
                new SqlParameter("@fieldType", (int)condition.FieldType),
                new SqlParameter("@operator", condition.ConditionOperator),
                new SqlParameter("@value", (object)condition.Value ?? DBNull.Value),
                new SqlParameter("@fieldStart", (object)condition.FieldStart ?? DBNull.Value),
                new SqlParameter("@fieldEnd", (object)condition.FieldEnd ?? DBNull.Value),
                new SqlParameter("@sort", sort)
            });
        }

        /// <summary>
        /// One page of the users an assignment rule's SQL selects, filtered like the user list.
        /// </summary>
        public static DataTable GetTargetGroupAssignmentRulePreview(Guid mandatorId, string querySql, string filterGlobal, string filterLastname,
            string filterFirstname, string filterLogon, string sortColumn, bool sortAscending, int cursorPos, int recordsPerPage, out int recordsInDatabase)
        {
            // Output parameter that carries the total number of matching users across all pages.
            var total = new SqlParameter("@recordsInDatabase", SqlDbType.Int) { Direction = ParameterDirection.Output };
            using (var db = new DbAccess())
            {
                // querySql is the SQL produced from the rule's query tree, and the procedure runs
                // it with the list filters, sorting and paging applied.
                DataSet ds = db.GetDataSetRows("sp_GetTargetGroupAssignmentRulePreview", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandatorId),
                    new SqlParameter("@querySql", querySql),
                    new SqlParameter("@filterGlobal", (object)filterGlobal ?? DBNull.Value),
                    new SqlParameter("@filterLastname", (object)filterLastname ?? DBNull.Value),
                    new SqlParameter("@filterFirstname", (object)filterFirstname ?? DBNull.Value),
                    new SqlParameter("@filterLogon", (object)filterLogon ?? DBNull.Value),
                    new SqlParameter("@sortColumn", (object)sortColumn ?? DBNull.Value),
                    new SqlParameter("@sortAscending", sortAscending),
                    new SqlParameter("@cursorPos", cursorPos),
                    new SqlParameter("@recordsPerPage", recordsPerPage),
                    total
                });
                // Read only after the call has run. 0 is the fallback when the procedure leaves
                // the value null.
                recordsInDatabase = CommonHelper.GetInt(total.Value, 0);
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        /// <summary>
        /// Stages a temporary version of the target group; a new group gets its versioning id from
        /// the procedure.
        /// </summary>
        public Result<Core.DTO.TargetGroup> CreateTempVersion(Core.DTO.TargetGroup targetGroup)
        {
            // A null VersioningId marks a new target group. The procedure then fills in the value,
            // which is read back after the call.
            var versioningId = new SqlParameter("@versioning_id", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.InputOutput, Value = (object)targetGroup.VersioningId ?? DBNull.Value };
            // Same as the versioning id: a null Id is sent as DBNull so the procedure can assign
            // the group's id.
            var id = new SqlParameter("@id", SqlDbType.Int) { Direction = ParameterDirection.InputOutput, Value = (object)targetGroup.Id ?? DBNull.Value };
            var result = DbVersionData.CreateTempVersion("sp_CreateTargetGroupTempVersion", new List<SqlParameter>
            {
                versioningId,
                id,
                new SqlParameter("@mandator_id", targetGroup.MandatorId),
                new SqlParameter("@title", targetGroup.Title),
                new SqlParameter("@titleForLearnersAdmin", (object)targetGroup.TitleForLearnersAdmin ?? DBNull.Value),
                new SqlParameter("@description", (object)targetGroup.Description ?? DBNull.Value),
                new SqlParameter("@noTestExpirationAlert", targetGroup.NoTestExpirationAlert),
                new SqlParameter("@visibleOnStartPage", targetGroup.VisibleOnStartPage),
                new SqlParameter("@owner_id", targetGroup.OwnerId),
                new SqlParameter("@globalRight", (int)targetGroup.RightGlobal),
                new SqlParameter("@currentUser_id", targetGroup.CurrentUserId)
            }, targetGroup.Version);
            // On failure the DTO keeps its old version, versioning id and id.
            if (result.Failure)
            {
                return Result.Fail<Core.DTO.TargetGroup>(result.Error);
            }
            targetGroup.Version = result.Value;
            // The cast throws if the procedure returns no versioning id.
            targetGroup.VersioningId = (Guid)versioningId.Value;
            // Keeps the existing Id when the procedure returns null or DBNull, so an existing
            // group's id never changes to null here.
            targetGroup.Id = id.Value == null || id.Value == DBNull.Value ? targetGroup.Id : Convert.ToInt32(id.Value);
            return Result.Ok(targetGroup);
        }

        /// <summary>
        /// The target group in the given version (the current one when version is null), null
        /// when there is none.
        /// </summary>
        public Core.DTO.TargetGroup GetTargetGroup(Guid versioningId, Core.Interfaces.IAppUser currentUser, int? version)
        {
            using (IDbConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // Dapper maps the result columns to DTO properties by name, and the method returns
                // null when no row comes back. The positional arguments are: no transaction, the
                // shared timeout, and the stored procedure command type.
                return connection.QueryFirstOrDefault<Core.DTO.TargetGroup>("sp_GetTargetGroup",
                    new { versioning_id = versioningId, current_user_id = currentUser.UserId, version },
                    null, Database.CommandTimeout, CommandType.StoredProcedure);
            }
        }

        public bool RemoveTempVersion(Guid versioningId, int version)
        {
            // The version is found by the versioning_id column, not the integer id, in the table
            // named by the constant.
            return DbVersionData.DeleteTempVersion(versioningId, version, Core.Constants.Database.TableConstants.TargetGroup, "versioning_id").Success;
        }

        public Result<Core.DTO.TargetGroupOUPermission> CreateOUPermissionsTempVersion(Core.DTO.TargetGroupOUPermission permission)
        {
            var result = DbVersionData.CreateTempVersion("sp_CreateTargetGroupOUPermissionsTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@targetGroupVersioning_id", permission.TargetGroupVersioningId),
                DbUtil.Param("@permissions", permission.Permissions)
            }, permission.Version);
            if (result.Failure)
            {
                return Result.Fail<Core.DTO.TargetGroupOUPermission>(result.Error);
            }
            // The new version is written into the passed DTO, which is then returned.
            permission.Version = result.Value;
            return Result.Ok(permission);
        }

        public bool RemoveOUPermissionsTempVersion(Guid targetGroupVersioningId, int version)
        {
            // Only the success flag is returned, so a failure's error text is not available to the
            // caller.
            return DbVersionData.DeleteTempVersion(targetGroupVersioningId, version, Core.Constants.Database.TableConstants.TargetGroupsOUPermissions, "targetGroupVersioning_id").Success;
        }
    }
}
