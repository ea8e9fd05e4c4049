using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public class BOModules
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BOModules));

        public static BOModules Instance { get; } = new BOModules();

        private BOModules()
        {
        }

        /// <summary>
        /// The order in which SelectByModule lists a module's items.
        /// </summary>
        public enum ItemSortSpec
        {
            SortOrder_Asc = 0
        }

        /// <summary>
        /// Whether any item of the module depends on preconditions of other items.
        /// </summary>
        public static bool ModuleHasDependency(Guid moduleId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                object result = dbAccess.ExecuteScalar("sp_ModuleHasDependency", new List<SqlParameter>
                {
                    new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = moduleId }
                });
                return result != null && result != DBNull.Value && Convert.ToBoolean(result);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// One page (1-based) of the items assigned to the module (id, module_id, item_id, version,
        /// hidden, manualStart, availableFrom, availableTo, showInAppointments, sortOrder,
        /// isPrecondition, dependsOnPreconditions, isOptional ...), of the given type or of all
        /// types; totalRecords receives the number of all matching items.
        /// </summary>
        public DataTable SelectByModule(Guid moduleId, ItemType itemType, int pageIndex, int recordsPerPage, ref int totalRecords, ItemSortSpec sortSpec, IAppUser currentUser)
        {
            var total = new SqlParameter("@totalRecords", SqlDbType.Int) { Direction = ParameterDirection.Output };
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = moduleId },
                new SqlParameter("@itemType_id", SqlDbType.Int) { Value = (int)itemType },
                new SqlParameter("@pageIndex", SqlDbType.Int) { Value = pageIndex },
                new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = recordsPerPage },
                new SqlParameter("@sortSpec", SqlDbType.Int) { Value = (int)sortSpec },
                new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUser.UserId },
                total
            };

            DataSet ds;
            DbAccess dbAccess = new DbAccess();
            try
            {
                int res = dbAccess.GetDataSetRows(out ds, "sp_GetModuleItems", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetModuleItems", res);
                object count = dbAccess.GetOutParam("@totalRecords");
                totalRecords = count == null || count == DBNull.Value ? 0 : Convert.ToInt32(count);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : null;
        }

        /// <summary>
        /// Drops the cached module progress of the user (of every user when user_id is null) for
        /// the modules that are or contain the item, so that it is computed again on next use.
        /// </summary>
        public void InvalidateModuleCache(int? user_id, Guid item_id)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@user_id", SqlDbType.Int) { Value = (object)user_id ?? DBNull.Value },
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = item_id }
            };

            using (var dbAccess = new DbAccess())
            {
                int res = dbAccess.Execute("sp_DeleteModuleCache", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    log.WarnFormat("sp_DeleteModuleCache returned {0} for user {1} and item {2}", res, user_id, item_id);
            }
        }

        /// <summary>
        /// The module's row (title, titleForLearners, SeminarDescription, availableFrom, ...) in
        /// the given version or its current one, as the user sees it, or null where there is none.
        /// </summary>
        public DataRow GetModule(string module_id, IAppUser appUser = null, int? version = null)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = new Guid(module_id) }
            };
            if (appUser != null)
                parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = appUser.UserId });
            if (version.HasValue)
                parameters.Add(new SqlParameter("@version", SqlDbType.Int) { Value = version.Value });

            DataSet ds;
            DbAccess dbAccess = new DbAccess();
            try
            {
                int res = dbAccess.GetDataSetRows(out ds, "sp_GetModule", parameters);
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetModule", res);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
        }

        /// <summary>
        /// How the module shows its items (ModuleViewMode: 0 list, 1 groupings, 2 learning path);
        /// a failure where the module is unknown.
        /// </summary>
        public static Result<int> GetViewMode(Guid module_id)
        {
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = module_id }
            };

            DbAccess dbAccess = new DbAccess();
            try
            {
                object viewMode = dbAccess.ExecuteScalar("sp_GetModuleViewMode", parameters);
                if (viewMode == null || viewMode == DBNull.Value)
                    return Result.Fail<int>("Module {0} not found", module_id);
                return Result.Ok(Convert.ToInt32(viewMode));
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Whether a precondition of the module (or of the item itself where no module is given)
        /// blocks the item for the user; null where that cannot be told.
        /// </summary>
        public bool? IsModuleItemBlockedByPrecondition(Guid? module_id, int user_id, Guid item_id)
        {
            Result<BlockingReasons> reasons = BOItems.GetBlockingReasons(user_id, item_id, module_id);
            if (reasons.Failure)
                return null;
            return reasons.Value.isBlockedByItemPrecondition || reasons.Value.isModuleBlockedByPrecondition != 0;
        }

        /// <summary>
        /// The items whose preconditions the user has not met yet and that block the item, with
        /// their modules (moduleTitleForLearners, itemTitleForLearners), sorted by module.
        /// </summary>
        public DataTable GetBlockingModuleItems(Guid mandator_id, Guid? module_id, int user_id, Guid item_id)
        {
            DataSet ds;
            DbAccess db = new DbAccess();
            try
            {
                int res = db.GetDataSetRows(out ds, "sp_GetBlockingModuleItems", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandator_id),
                    new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = (object)module_id ?? DBNull.Value },
                    new SqlParameter("@user_id", SqlDbType.Int) { Value = user_id },
                    new SqlParameter("@item_id", item_id)
                });
                if (res != (int)DbAccess.ReturnCode.Success)
                    throw new DatabaseException("sp_GetBlockingModuleItems", res);
            }
            finally
            {
                db.CloseConnection();
            }
            return ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
        }
    }
}
