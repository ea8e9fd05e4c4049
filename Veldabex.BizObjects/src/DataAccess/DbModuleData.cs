/*
 * Reads modules and stages temporary versions of a module row and of its assigned items. The
 * create methods hand their parameters and the incoming Version to
 * DbVersionData.CreateTempVersion. On success they write the returned number back onto the passed
 * object and return that object. The matching remove methods delete a version by the same id and
 * number. The module row and the assigned items are versioned through separate calls and tables,
 * so a caller staging both must run each and remove each.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dapper;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using Veldabex.Web.Model.AdminTool.ContentManagement;

namespace Veldabex.BizObjects.DataAccess
{
    /// <summary>
    /// Modules as they are versioned: the module row (tblModules) and the items assigned to it
    /// (tblModuleItems).
    /// </summary>
    public class DbModuleData : IModuleData
    {
        /// <summary>
        /// The module row in the given version (the current one when version is null), null when
        /// there is none.
        /// </summary>
        public Module GetModule(Guid id, IAppUser appUser, int? version)
        {
            // A new connection is opened for each call and disposed when the using block ends,
            // even if the query throws.
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // QueryFirstOrDefault maps the first returned row to a Module and ignores any
                // further rows. If there are no rows it gives null. The arguments after the
                // parameter object are transaction (none), timeout and command type, in that
                // order. appUser is dereferenced, so it must not be null.
                return connection.QueryFirstOrDefault<Module>("sp_GetModuleVersion",
                    new { id, current_user_id = appUser.UserId, version },
                    null, Database.CommandTimeout, CommandType.StoredProcedure);
            }
        }

        public Result<Module> CreateTempVersion(Module module)
        {
            // Nullable and reference fields go as DBNull.Value when they are null, so they reach
            // the procedure as SQL NULL. Enum fields are cast to int. module.Version is passed
            // separately as the version to stage from.
            var result = DbVersionData.CreateTempVersion("sp_CreateModuleTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = module.Id },
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = module.MandatorId },
                new SqlParameter("@sortOrder", SqlDbType.Int) { Value = module.SortOrder },
                new SqlParameter("@timeRestrictionType", SqlDbType.Int) { Value = (int)module.TimeRestrictionType },
                new SqlParameter("@availableFromWeeks", SqlDbType.Int) { Value = (object)module.AvailableFromWeeks ?? DBNull.Value },
                new SqlParameter("@availableToWeeks", SqlDbType.Int) { Value = (object)module.AvailableToWeeks ?? DBNull.Value },
                new SqlParameter("@availableFrom", SqlDbType.DateTime) { Value = (object)module.AvailableFrom ?? DBNull.Value },
                new SqlParameter("@availableTo", SqlDbType.DateTime) { Value = (object)module.AvailableTo ?? DBNull.Value },
                new SqlParameter("@scoringMode", SqlDbType.Int) { Value = (object)module.ScoringMode ?? DBNull.Value },
                new SqlParameter("@addItemScoreToModuleScore", SqlDbType.Bit) { Value = module.AddItemScoreToModuleScore },
                new SqlParameter("@participants", SqlDbType.NVarChar) { Value = (object)module.Participants ?? DBNull.Value },
                new SqlParameter("@courseUnits", SqlDbType.NVarChar) { Value = (object)module.CourseUnits ?? DBNull.Value },
                new SqlParameter("@trainers", SqlDbType.NVarChar) { Value = (object)module.Trainers ?? DBNull.Value },
                new SqlParameter("@isCurriculum", SqlDbType.Bit) { Value = module.IsCurriculum },
                new SqlParameter("@target", SqlDbType.NVarChar) { Value = (object)module.Target ?? DBNull.Value },
                new SqlParameter("@showInAppointments", SqlDbType.Bit) { Value = module.ShowInAppointments },
                new SqlParameter("@notificationEnabled", SqlDbType.Bit) { Value = (object)module.NotificationEnabled ?? DBNull.Value },
                new SqlParameter("@notificationStartWeeks", SqlDbType.Int) { Value = (object)module.NotificationStartWeeks ?? DBNull.Value },
                new SqlParameter("@notificationEndWeeks", SqlDbType.Int) { Value = (object)module.NotificationEndWeeks ?? DBNull.Value },
                new SqlParameter("@repeatNotificationInWeeks", SqlDbType.Int) { Value = (object)module.RepeatNotificationInWeeks ?? DBNull.Value },
                new SqlParameter("@availabilityNotificationEnabled", SqlDbType.Bit) { Value = (object)module.AvailabilityNotificationEnabled ?? DBNull.Value },
                new SqlParameter("@countAllTrainingTitlesForStatus", SqlDbType.Bit) { Value = module.CountAllTrainingTitlesForStatus },
                new SqlParameter("@viewMode", SqlDbType.Int) { Value = (int)module.ViewMode },
                new SqlParameter("@learningPathBackgroundType", SqlDbType.Int) { Value = (int)module.LearningPathBackgroundType },
                new SqlParameter("@chat_id", SqlDbType.UniqueIdentifier) { Value = (object)module.ChatId ?? DBNull.Value }
            }, module.Version);
            // On failure the module keeps its old Version, and only the error is returned.
            if (result.Failure)
            {
                return Result.Fail<Module>(result.Error);
            }
            // This changes the caller's module instance. RemoveTempVersion later needs this number
            // together with module.Id.
            module.Version = result.Value;
            return Result.Ok(module);
        }

        public bool RemoveTempVersion(Guid id, int version)
        {
            // Deletes from the modules table by its id column. Only the success flag is returned.
            return DbVersionData.DeleteTempVersion(id, version, TableConstants.Modules, "id").Success;
        }

        /// <summary>
        /// Stages one assigned item. The first item of a version goes in with version -1 and gets
        /// the new version's number; the others go in with that number and join it.
        /// </summary>
        public Result<ModuleItem> CreateAssignedItemsTempVersion(ModuleItem item)
        {
            // The item's version number is passed separately, and nullable fields go as
            // DBNull.Value when they are null.
            var result = DbVersionData.CreateTempVersion("sp_CreateModuleItemTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@module_id", SqlDbType.UniqueIdentifier) { Value = item.ModuleId },
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = item.ItemId },
                new SqlParameter("@hidden", SqlDbType.Int) { Value = item.Hidden },
                new SqlParameter("@manualStart", SqlDbType.Int) { Value = item.ManualStart },
                new SqlParameter("@availableFrom", SqlDbType.DateTime) { Value = (object)item.AvailableFrom ?? DBNull.Value },
                new SqlParameter("@availableTo", SqlDbType.DateTime) { Value = (object)item.AvailableTo ?? DBNull.Value },
                new SqlParameter("@showInAppointments", SqlDbType.Int) { Value = item.ShowInAppointments },
                new SqlParameter("@sortOrder", SqlDbType.Int) { Value = item.SortOrder },
                new SqlParameter("@isPrecondition", SqlDbType.Int) { Value = (object)item.IsPrecondition ?? DBNull.Value },
                new SqlParameter("@dependsOnPreconditions", SqlDbType.Int) { Value = (object)item.DependsOnPreconditions ?? DBNull.Value },
                new SqlParameter("@isOptional", SqlDbType.Int) { Value = (object)item.IsOptional ?? DBNull.Value }
            }, item.Version);
            // On failure the item keeps its old Version, and only the error is returned.
            if (result.Failure)
            {
                return Result.Fail<ModuleItem>(result.Error);
            }
            // Each item is its own object. After the first item, the caller must copy this number
            // into the Version of the module's other items so that they join the same version.
            item.Version = result.Value;
            return Result.Ok(item);
        }

        public bool RemoveAssignedItemsTempVersion(Guid moduleId, int version)
        {
            // Deletes by module_id, so all staged item rows of that module in this version go in
            // one call. Only the success flag is returned.
            return DbVersionData.DeleteTempVersion(moduleId, version, TableConstants.ModuleItems, "module_id").Success;
        }
    }
}
