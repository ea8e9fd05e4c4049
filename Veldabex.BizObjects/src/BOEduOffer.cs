/*
 * Curriculum data is served through one shared instance, and each method opens its own database
 * access, calls one stored procedure and releases the connection before returning. Reads hand back
 * a DataRow, a DataTable or an EduOffer, with null or an empty table where the procedure yields
 * nothing. CreateTempVersion stages a version and writes the number the procedure returns onto the
 * EduOffer it was given, and RemoveTempVersion deletes such a version by id and number. Module
 * assignment goes through single-module adds and removes or a whole-list replacement, and
 * UpdateEduOfferModulesVersion is a separate static call on the type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Curricula (education offers): their modules, their versions, and whether a user may open
    /// them.
    /// </summary>
    public sealed class BOEduOffer : IEduOfferData
    {
        /// <summary>
        /// Only CreateTempVersion uses this logger, to record a SqlException before turning it into
        /// a failed Result.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOEduOffer));

        /// <summary>
        /// Because the constructor is private, this property is the only way to reach an instance,
        /// and it is created once with the type.
        /// </summary>
        public static BOEduOffer Instance { get; } = new BOEduOffer();

        private BOEduOffer()
        {
        }

        /// <summary>
        /// The curriculum's row as the user sees it, or null where there is none.
        /// </summary>
        public DataRow SelectByID(string eduOffer_id, int currentUser_id)
        {
            using (var db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetEduOffer", new List<SqlParameter>
                {
                    new SqlParameter("@eduOffer_id", CommonHelper.GetGuid(eduOffer_id)),
                    new SqlParameter("@currentUser_id", currentUser_id)
                });
                // Only the first row is returned; null covers a missing dataset, no tables or an
                // empty first table.
                return ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0] : null;
            }
        }

        /// <summary>
        /// The curriculum in a version (the current one where none is given), or null.
        /// </summary>
        public EduOffer GetEduOffer(Guid id, IAppUser appUser, int? version)
        {
            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                // Dapper maps the result's columns onto EduOffer by name and sends a null version
                // as SQL NULL; FirstOrDefault gives null when the procedure returns no row.
                return connection.Query<EduOffer>("sp_GetEduOfferData", new { id, mandatorId = appUser.MandantId, version },
                    commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).FirstOrDefault();
            }
        }

        /// <summary>
        /// Stages a temporary version of the curriculum; the procedure hands the version's number
        /// back.
        /// </summary>
        public Result<EduOffer> CreateTempVersion(EduOffer eduOffer)
        {
            const string spName = "sp_CreateEduOfferTempVersion";
            // InputOutput sends the offer's current Version in and lets the procedure overwrite it
            // with the staged version's number.
            var p_version = new SqlParameter("@version", SqlDbType.Int) { Value = eduOffer.Version, Direction = ParameterDirection.InputOutput };
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", eduOffer.Id),
                new SqlParameter("@mandator_id", eduOffer.MandatorId),
                new SqlParameter("@sortOrder", (object)eduOffer.SortOrder ?? DBNull.Value),
                new SqlParameter("@isMandatory", (int)eduOffer.IsMandatory),
                new SqlParameter("@weight", (object)eduOffer.Weight ?? DBNull.Value),
                p_version
            };

            using (var db = new DbAccess())
            {
                int retCode;
                try
                {
                    retCode = db.Execute(spName, parameters);
                }
                catch (SqlException e)
                {
                    // Only a SqlException is turned into a failed Result here; any other exception
                    // type reaches the caller.
                    log.Error($"Exception executing {spName}", e);
                    return Result.Fail<EduOffer>($"SqlException occurred calling {spName}, check the log for details.");
                }
                // Any nonzero return code is a failure, and the offer's Version is left as it came
                // in.
                if (retCode != 0)
                {
                    return Result.Fail<EduOffer>($"Call to {spName} failed with return value {retCode}");
                }
            }

            // The parameter keeps its value after the connection is gone. If the offer came in
            // with Version 3 and the procedure returns 4, Version becomes 4; if the procedure
            // leaves NULL, Version stays 3.
            if (p_version.Value != DBNull.Value)
            {
                eduOffer.Version = (int)p_version.Value;
            }
            // The same object the caller passed in is returned, now carrying the staged version
            // number.
            return Result.Ok(eduOffer);
        }

        public bool RemoveTempVersion(Guid id, int version)
        {
            // A shared helper deletes the tblEduOffers row whose "id" column matches and which has
            // this version; only the helper's Success flag is passed on.
            return DbVersionData.DeleteTempVersion(id, version, "tblEduOffers", "id").Success;
        }

        /// <summary>
        /// The modules a user may assign to the curriculum (SeminarGuid, title, Applied 1 for those
        /// assigned), optionally filtered by title.
        /// </summary>
        public DataTable GetEduOfferModules(Guid mandatorId, string eduOffer_id, int currentUser_id, string filter = null, bool onlyApplied = false, bool allModules = true)
        {
            using (var db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetEduOfferModules", new List<SqlParameter>
                {
                    new SqlParameter("@mandator_id", mandatorId),
                    new SqlParameter("@eduOffer_id", CommonHelper.GetGuid(eduOffer_id)),
                    new SqlParameter("@currentUser_id", currentUser_id),
                    new SqlParameter("@filter", (object)filter ?? DBNull.Value),
                    new SqlParameter("@onlyApplied", onlyApplied),
                    new SqlParameter("@allModules", allModules)
                });
                // An empty table instead of null lets callers loop over the result without a null
                // check.
                return ds != null && ds.Tables.Count > 0 ? ds.Tables[0] : new DataTable();
            }
        }

        public void ApplyModuleToEduOffer(EduOfferModule eduOfferModule)
        {
            using (var db = new DbAccess())
            {
                // The procedure's return code is not read and nothing is returned to the caller.
                db.Execute("sp_ApplyModuleToEduOffer", new List<SqlParameter>
                {
                    new SqlParameter("@eduOffer_id", eduOfferModule.EduOfferId),
                    new SqlParameter("@module_id", eduOfferModule.ModuleId),
                    new SqlParameter("@sortOrder", eduOfferModule.SortOrder),
                    new SqlParameter("@isPrecondition", eduOfferModule.IsPrecondition),
                    new SqlParameter("@dependsOnPreconditions", eduOfferModule.DependsOnPreconditions)
                });
            }
        }

        public void RemoveModuleFromEduOffer(Guid module_id, Guid eduOffer_id)
        {
            using (var db = new DbAccess())
            {
                // As with adding a module, the procedure's return code is not passed back.
                db.Execute("sp_RemoveModuleFromEduOffer", new List<SqlParameter>
                {
                    new SqlParameter("@module_id", module_id),
                    new SqlParameter("@eduOffer_id", eduOffer_id)
                });
            }
        }

        /// <summary>
        /// Sets the curriculum's modules to the list, in its order; 0 is success.
        /// </summary>
        public int ApplySeminarsToEduOffer(string eduOffer_id, List<Guid> module_ids)
        {
            using (var db = new DbAccess())
            {
                // DbUtil.Param sends the whole Guid list as one parameter, and the procedure's raw
                // return code goes back to the caller.
                return db.Execute("sp_ApplySeminarsToEduOffer", new List<SqlParameter>
                {
                    new SqlParameter("@eduOffer_id", CommonHelper.GetGuid(eduOffer_id)),
                    DbUtil.Param("@module_ids", module_ids)
                });
            }
        }

        /// <summary>
        /// Whether a precondition or time restriction keeps the user from the curriculum.
        /// </summary>
        public bool IsEduOfferBlockedForUser(Guid eduOffer_id, int user_id)
        {
            using (var db = new DbAccess())
            {
                // GetBool is given false as its fallback, so a scalar it cannot read as a boolean
                // counts as not blocked.
                return CommonHelper.GetBool(db.ExecuteScalar("sp_IsEduOfferBlockedForUser", new List<SqlParameter>
                {
                    new SqlParameter("@eduOffer_id", eduOffer_id),
                    new SqlParameter("@user_id", user_id)
                }), false);
            }
        }

        /// <summary>
        /// Records that the curriculum's modules changed, as a new version of the curriculum.
        /// </summary>
        public static void UpdateEduOfferModulesVersion(Guid eduOffer_id)
        {
            // Unlike the other members this one is static, so it is called on the type rather than
            // on Instance.
            using (var db = new DbAccess())
            {
                db.Execute("sp_UpdateEduOfferModulesVersion", new List<SqlParameter> { new SqlParameter("@eduOffer_id", eduOffer_id) });
            }
        }
    }
}
