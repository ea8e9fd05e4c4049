/*
 * Reads and stages the target groups excluded from an item's recertification through stored
 * procedures. GetExcludedTargetGroups turns the first result table into a list of ids.
 * CreateTempVersion passes the item id, the id list and the object's version to the shared
 * versioning helper and writes the returned version back onto the same object. RemoveTempVersion
 * deletes a staged version, keyed by item id and version, from
 * tblRecertificationExcludedTargetGroups.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;
using WELRODOR.Utils;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The target groups whose members are left out of an item's recertification
    /// (tblRecertificationExcludedTargetGroups), versioned with the item.
    /// </summary>
    public class BORecertificationExcludedTargetGroups : IRecertificationExcludedTargetGroupsData
    {
        /// <summary>
        /// The excluded target group ids of the item in the given version (the current one when
        /// version is null).
        /// </summary>
        public List<int> GetExcludedTargetGroups(Guid itemId, int? version)
        {
            var ids = new List<int>();
            using (var db = new DbAccess())
            {
                // A null version goes to the procedure as DBNull; the procedure then picks the
                // current version.
                DataSet ds = db.GetDataSetRows("sp_GetRecertificationExcludedTargetGroups", new List<SqlParameter>
                {
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
                    new SqlParameter("@version", SqlDbType.Int) { Value = (object)version ?? DBNull.Value }
                });
                // With no data set or no table, the method returns an empty list, not null.
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow row in ds.Tables[0].Rows)
                    {
                        // The helper is given 0 as its fallback value for the column.
                        ids.Add(CommonHelper.GetInt(row["targetGroup_id"], 0));
                    }
                }
            }
            return ids;
        }

        public Result<RecertificationExcludedTargetGroups> CreateTempVersion(RecertificationExcludedTargetGroups excluded)
        {
            var result = DbVersionData.CreateTempVersion("sp_CreateRecertificationExcludedTargetGroupsTempVersion", new List<SqlParameter>
            {
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = excluded.ItemId },
                DbUtil.Param("@excludedTargetGroups", excluded.TargetGroupIds)
            }, excluded.Version);
            // On failure the passed object is returned untouched, and only the error text is
            // carried over.
            if (result.Failure)
            {
                return Result.Fail<RecertificationExcludedTargetGroups>(result.Error);
            }
            // The caller's instance is changed in place and then returned, so both references see
            // the new version.
            excluded.Version = result.Value;
            return Result.Ok(excluded);
        }

        public bool RemoveTempVersion(Guid itemId, int version)
        {
            // Only the success flag is passed on, so the reason for a failure is lost to the
            // caller.
            return DbVersionData.DeleteTempVersion(itemId, version, "tblRecertificationExcludedTargetGroups", "item_id").Success;
        }
    }
}
