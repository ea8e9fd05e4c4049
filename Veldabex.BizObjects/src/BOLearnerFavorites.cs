/*
 * Manages a learner's favorite items: adding and deleting them, checking a single item, checking
 * whether a user has any favorites, and loading a paged, sorted and filtered list of favorites as
 * tile entries. The write methods go through DbAccess. The queries use Dapper on a new connection,
 * and the tile query maps each row through ItemTileFactory with the user's resource-string lookup.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Veldabex.Core;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Veldabex.Web.ViewModel.ListEntries;

namespace Veldabex.BizObjects
{
    public  class BOLearnerFavorites
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(BOLearnerFavorites));

        /// <summary>
        /// Deletes favorites through sp_DeleteLearnerFavorite; either filter may be null, and a
        /// nonzero status code throws.
        /// </summary>
        public static void DeleteLearnerFavorite(int? userId, Guid? itemId) 
        {
            string procName =  "sp_DeleteLearnerFavorite";
            var paramList = new List<SqlParameter>();
            // A null argument is not sent at all, so the procedure's handling of a missing
            // parameter decides the scope of the delete.
            if (userId != null) 
            {
                paramList.Add (new SqlParameter("@user_id", SqlDbType.Int) { Value = userId });
            }
            if (itemId != null) 
            {
                paramList.Add(new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId });
            }
            using (var data = new DbAccess()) 
            {
                int rc = data.Execute(procName, paramList);
                if (rc != 0) 
                {
                    throw new Exceptions.DatabaseException(procName, rc);
                }
            }
        }

        /// <summary>
        /// Calls the scalar function fn_IsUserItemFavorite directly in an ad hoc SELECT rather than
        /// through a procedure.
        /// </summary>
        public static bool IsUserItemFavorite(int user_id, Guid item_id) 
        { 
            using (var conn = Database.CreateConnection())  
            { 
                conn.Open();    
                var parameters = new DynamicParameters(new { user_id, item_id });
                // Only a result of exactly 1 counts as a favorite; if no value comes back,
                // QueryFirstOrDefault yields 0, which gives false.
                return conn.QueryFirstOrDefault<int>("select [dbo].[fn_IsUserItemFavorite](@user_id, @item_id)", parameters) == 1;
            }
        }

        /// <summary>
        /// Adds a favorite and reports success as a bool instead of throwing, unlike
        /// DeleteLearnerFavorite.
        /// </summary>
        public static bool SaveLearnerFavorite(int userId, Guid itemId)
        {
            var procName = "sp_CreateLearnerFavorite";
            var paramList = new List<SqlParameter>
            {
                new SqlParameter("@user_id", SqlDbType.Int) { Value = userId },
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId }
            };

            using (var data = new DbAccess())
            {
                int rc = data.Execute(procName, paramList);
                // Any nonzero status code, for example one returned when the favorite already
                // exists, maps to false.
                if (rc != 0)
                {
                    return false;
                }
            }
            return true;
        }


        public static List<FavoriteItemTileEntry> GetLearnerFavoriteItemsTileEntries(int userId, Guid mandatorId,
            int pageIndex, int? recordsPerPage, string urlRoot, Uri requestUrl, ItemsSorting sorting, ItemType itemType,
            List<Core.Enums.ProgressState> statusFilter = null)
        {
            // The item type cast to int is compared with 100; when they are equal, @itemType is
            // sent as null instead of the enum value.
            var parameters = new DynamicParameters(new { @user_id=userId, @mandator_id=mandatorId,
                @pageIndex=pageIndex, @requestedRows=recordsPerPage, @sorting=sorting,  
                @itemType=(int)itemType == 100 ? (ItemType?)null : (ItemType?)itemType});
            // The status filter is sent as a table-valued parameter of type dbo.typeIntList with a
            // single "value" column that holds the enum ints; when the filter is null, the
            // parameter is omitted.
            if (statusFilter != null) parameters.Add("@statusFilter", Veldabex.DataAccess.DbUtil.ConvertToDataTable( statusFilter.Cast<int>().ToList(), "value").AsTableValuedParameter("dbo.typeIntList"));
            string paramName = "@recordsInDatabase";
            // Registered as an Int32 output parameter for the procedure to fill.
            parameters.Add(paramName, dbType: DbType.Int32, direction: ParameterDirection.Output);
            var appUser = AppUser.Get(userId);
            // The user's ResourceString method is passed to the tile factory as a delegate, so the
            // tiles are built with that user's resource strings.
            Func<string, string> function = appUser.ResourceString;

            using (var conn = Database.CreateConnection())  
            { 
                conn.Open();
                // ToList runs inside the using block, so every row is materialized into a tile
                // before the connection is disposed.
                return conn.Query("sp_GetLearnerFavoriteItems", parameters, null, true, Database.CommandTimeout, 
                    CommandType.StoredProcedure)
                .Select(item => (FavoriteItemTileEntry)ItemTileFactory.CreateFavoriteTile(item, function, urlRoot, requestUrl.Scheme))
                .ToList();
            }
        }

        /// <summary>
        /// Asks sp_UserHasFavorites whether the user has any favorites, reading the procedure's
        /// return value rather than a result set.
        /// </summary>
        public static bool UserHasFavorites(int user_id) {
            var parameters = new DynamicParameters(new { user_id = user_id });
            parameters.Add("returnValue", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);
            try {
                using (var conn = Database.CreateConnection()) { 
                        conn.Open();
                        conn.Query("sp_UserHasFavorites", parameters, null, true, Database.CommandTimeout, CommandType.StoredProcedure); 
                        // A return value of 1 means true; anything else means false.
                        return parameters.Get<int>("@returnValue") == 1;     
                    }
                 } 
                 catch(Exception e) {
                    // Any exception is logged and treated as "no favorites", so a failed call
                    // returns false instead of throwing.
                    Log.Error("Error calling sp_UserHasFavorites: " + e);
                    return false;
                 }
        }

    }
}
