/*
 * Reads rating categories and their texts, and saves new and changed ones. The reads run through
 * Dapper on a connection from Database.CreateConnection. Each read catches only SqlException, logs
 * it and returns a failed Result, so any other exception still reaches the caller. New and Update
 * both go through Save, which stores the three sets of localized texts first and then passes their
 * ids, with the category's fields, to a stored procedure through DbAccess. New creates the
 * category id itself, and Update reads the category back once it has been saved.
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
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Rating categories: the categories learners rate items in, their texts and the item types
    /// they apply to.
    /// </summary>
    public class BORating : IRatingData
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(BORating));

        /// <summary>
        /// The category's row without its texts.
        /// </summary>
        public Result<RatingCategory> GetRatingCategoryNonLocalized(Guid id)
        {
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    // QueryFirstOrDefault takes the first row, or gives null when there is none;
                    // the null case becomes a failure that names the id.
                    var category = connection.QueryFirstOrDefault<RatingCategory>("sp_GetRatingCategory", new { id },
                        null, Database.CommandTimeout, CommandType.StoredProcedure);
                    return category == null
                        ? Result.Fail<RatingCategory>(string.Format("No rating category found with id '{0}'", id))
                        : Result.Ok(category);
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetRatingCategory failed", e);
                // The caller's message holds no SQL details; the logged exception is the only
                // record of them.
                return Result.Fail<RatingCategory>("SqlException occurred calling sp_GetRatingCategory, check the log for details.");
            }
        }

        /// <summary>
        /// Passes the resource id straight to LocalizedTexts.Get, so what happens with a null id or
        /// a failed read is decided there.
        /// </summary>
        public Result<List<Resource>> GetResources(Guid? resourceId)
        {
            return LocalizedTexts.Get(resourceId);
        }

        /// <summary>
        /// The item types the category applies to.
        /// </summary>
        public Result<List<ItemType>> GetItemTypes(Guid id)
        {
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    // Each int from the procedure is cast to ItemType with no check, so a number
                    // that matches no member still comes through as an unnamed enum value. With
                    // buffered set to true, every row is read before the connection is disposed.
                    return Result.Ok(connection.Query<int>("sp_GetRatingCategoryItemTypes", new { ratingCategory_id = id },
                        null, true, Database.CommandTimeout, CommandType.StoredProcedure).Select(type => (ItemType)type).ToList());
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetRatingCategoryItemTypes failed", e);
                return Result.Fail<List<ItemType>>("SqlException occurred calling sp_GetRatingCategoryItemTypes, check the log for details.");
            }
        }

        /// <summary>
        /// The categories the item is rated in (with includeExcluded also those it leaves out; with isMultiMandator also
        /// the categories shared by all mandators' trainings), their texts in the language and the ratings given in them.
        /// </summary>
        public Result<List<ItemRatingCategoryOverview>> GetItemRatingCategories(Guid itemId, int languageId, bool includeExcluded, bool isMultiMandator)
        {
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    // The property names of the anonymous object become the procedure's parameter
                    // names (item_id, languageId, includeExcluded, isMultiMandator), so renaming
                    // one changes the call.
                    return Result.Ok(connection.Query<ItemRatingCategoryOverview>("sp_GetItemRatingCategories",
                        new { item_id = itemId, languageId, includeExcluded, isMultiMandator },
                        null, true, Database.CommandTimeout, CommandType.StoredProcedure).ToList());
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetItemRatingCategories failed", e);
                return Result.Fail<List<ItemRatingCategoryOverview>>("SqlException occurred calling sp_GetItemRatingCategories, check the log for details.");
            }
        }

        public Result<Guid> New(RatingCategoryModel model, int currentUserId, bool trainingsMultiMandator, bool excludeFromRelatedItems)
        {
            // The id is created here and sent as @id, so New can return it without reading it back
            // from the database.
            Guid id = Guid.NewGuid();
            var result = Save("sp_NewRatingCategory", id, model, currentUserId, new List<SqlParameter>
            {
                new SqlParameter("@trainingsMultiMandator", SqlDbType.Bit) { Value = trainingsMultiMandator },
                new SqlParameter("@excludeFromRelatedItems", SqlDbType.Bit) { Value = excludeFromRelatedItems }
            });
            // When Save fails, the new id is dropped and only Save's error message is passed on.
            return result.Failure ? Result.Fail<Guid>(result.Error) : Result.Ok(id);
        }

        public Result<RatingCategory> Update(RatingCategoryModel model, int currentUserId)
        {
            // model.Id.Value throws InvalidOperationException when the model has no id, before
            // anything is saved.
            var result = Save("sp_UpdateRatingCategory", model.Id.Value, model, currentUserId, new List<SqlParameter>());
            // The category is read again after the update, so the caller gets the stored row; this
            // second read can fail on its own even when the save worked.
            return result.Failure ? Result.Fail<RatingCategory>(result.Error) : GetRatingCategoryNonLocalized(model.Id.Value);
        }

        private static Result Save(string procedure, Guid id, RatingCategoryModel model, int currentUserId, List<SqlParameter> parameters)
        {
            // Adds to the list the caller passed in, so New's two extra parameters go along with
            // these. The three LocalizedTexts.Save calls run here, before the procedure, and each
            // one gives back the id the category refers to.
            parameters.AddRange(new[]
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
                new SqlParameter("@title_id", SqlDbType.UniqueIdentifier) { Value = LocalizedTexts.Save(model.LocalizedTitleId, model.LocalizedTitles) },
                new SqlParameter("@titleForLearners_id", SqlDbType.UniqueIdentifier) { Value = LocalizedTexts.Save(model.LocalizedTitleForLearnersId, model.LocalizedTitlesForLearners) },
                new SqlParameter("@description_id", SqlDbType.UniqueIdentifier) { Value = LocalizedTexts.Save(model.LocalizedDescriptionId, model.LocalizedDescriptions) },
                new SqlParameter("@isCommentPossible", SqlDbType.Bit) { Value = model.IsCommentPossible },
                new SqlParameter("@sortOrder", SqlDbType.Int) { Value = model.SortOrder },
                new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId }
            });
            using (var db = new DbAccess())
            {
                int res = db.Execute(procedure, parameters);
                // Any return code other than Success becomes a failure that names the procedure
                // and the code; an exception thrown by Execute itself is not caught here.
                return res == (int)DbAccess.ReturnCode.Success ? Result.Ok() : Result.Fail(string.Format("Call to {0} failed with return value {1}", procedure, res));
            }
        }
    }
}
