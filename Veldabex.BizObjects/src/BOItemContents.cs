using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The content rows of items (tblItemContents): which folder below the content type's folder
    /// holds an item's files, versioned with the item.
    /// </summary>
    public class BOItemContents : IItemContentData
    {
        /// <summary>
        /// Stages a version of the content row. The procedure compares it with the current row
        /// and the files in currentContentFolder, and sets no version (null) when nothing changed.
        /// </summary>
        public Result<ItemContent> CreateTempVersion(ItemContent itemContent, string currentContentFolder)
        {
            var versionParameter = new SqlParameter("@version", SqlDbType.Int) { Direction = ParameterDirection.Output };
            var parameters = new List<SqlParameter>
            {
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemContent.ItemId },
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = itemContent.MandatorId },
                new SqlParameter("@name", SqlDbType.NVarChar) { Value = (object)itemContent.Name ?? DBNull.Value },
                new SqlParameter("@contentTypeFolder", SqlDbType.NVarChar) { Value = (object)itemContent.ContentTypeFolder ?? DBNull.Value },
                new SqlParameter("@currentContentFolder", SqlDbType.NVarChar) { Value = (object)currentContentFolder ?? DBNull.Value },
                versionParameter
            };
            using (var dbAccess = new Veldabex.DataAccess.DbAccess())
            {
                int retVal;
                try
                {
                    retVal = dbAccess.Execute("sp_CreateItemContentTempVersion", parameters);
                }
                catch (SqlException)
                {
                    return Result.Fail<ItemContent>("SqlException occurred calling sp_CreateItemContentTempVersion, check the log for details.");
                }
                if (retVal != 0)
                {
                    return Result.Fail<ItemContent>(string.Format("Call to sp_CreateItemContentTempVersion failed with return value {0}", retVal));
                }
            }
            if (versionParameter.Value == null || versionParameter.Value == DBNull.Value)
            {
                return Result.Ok<ItemContent>(null);
            }
            itemContent.Version = Convert.ToInt32(versionParameter.Value);
            return Result.Ok(itemContent);
        }

        public bool RemoveTempVersion(Guid itemId, int version)
        {
            return DbVersionData.DeleteTempVersion(itemId, version, "tblItemContents", "item_id").Success;
        }
    }
}
