using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.Core;
using Veldabex.DataAccess;
using Veldabex.Web.UI.ViewModel.ListEntries;

namespace Veldabex.BizObjects.Ratings
{
    /// <summary>
    /// The ratings one learner gave.
    /// </summary>
    public class UserRatings
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(UserRatings));

        private readonly int _userId;

        public UserRatings(int userId)
        {
            _userId = userId;
        }

        /// <summary>
        /// The learner's rating of the item in each category it is rated in (the categories of the mandator given, else
        /// of the item's mandator), with the categories' texts in the language.
        /// </summary>
        public Result<List<ItemCategoryRating>> GetUserItemCategoriesRating(Guid itemId, int languageId, Guid? mandatorId = null)
        {
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    return Result.Ok(connection.Query<ItemCategoryRating>("sp_GetUserItemCategoriesRating",
                        new { user_id = _userId, item_id = itemId, languageId, mandator_id = mandatorId },
                        null, true, Database.CommandTimeout, CommandType.StoredProcedure).ToList());
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetUserItemCategoriesRating failed", e);
                return Result.Fail<List<ItemCategoryRating>>("SqlException occurred calling sp_GetUserItemCategoriesRating, check the log for details.");
            }
        }
    }
}
