/*
 * Reads and writes topic areas of the education catalog through stored procedures. Single-row
 * reads and the assignment lists use Dapper on a connection from Database.CreateConnection, while
 * writes and the tag count go through DbAccess. New and Update both run Save, which first stores
 * the three localized texts and passes their ids on. Update then reads the row back. Items and
 * curriculum offers share GetAssignments and Assign, which differ only by procedure, and they
 * exchange (id, sortOrder) pairs. SqlExceptions are caught only in GetTopicAreaNonLocalized and
 * IsTagUnique, where they are logged and turned into a failed Result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using log4net;
using Veldabex.BizObjects.Model.AdminTool.ContentManagement;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Topic areas of the education catalog: their rows and texts, the items and curriculum
    /// offers assigned to them (with their sort order) and their contact.
    /// </summary>
    public class BOTopicArea
    {
        /// <summary>
        /// Written only from the two catches below.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOTopicArea));

        /// <summary>
        /// The topic area's row without its texts.
        /// </summary>
        public Result<TopicArea> GetTopicAreaNonLocalized(Guid id)
        {
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    // QueryFirstOrDefault gives null when the procedure returns no row, and that
                    // becomes the failed Result below rather than an exception; if there are
                    // several rows, only the first is mapped.
                    var topicArea = connection.QueryFirstOrDefault<TopicArea>("sp_GetTopicArea", new { id },
                        null, Database.CommandTimeout, CommandType.StoredProcedure);
                    return topicArea == null
                        ? Result.Fail<TopicArea>(string.Format("No topic area found with id '{0}'", id))
                        : Result.Ok(topicArea);
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetTopicArea failed", e);
                // The SQL error itself goes only to the log; the caller gets this fixed message.
                return Result.Fail<TopicArea>("SqlException occurred calling sp_GetTopicArea, check the log for details.");
            }
        }

        public Result<List<Resource>> GetResources(Guid? resourceId)
        {
            return LocalizedTexts.Get(resourceId);
        }

        public Result<BOContacts.Contact> GetContactInfo(Guid? contactId)
        {
            return BOContacts.GetContactInfo(contactId);
        }

        /// <summary>
        /// Creates the topic area for the user's mandator and returns its id.
        /// </summary>
        public Result<Guid> New(TopicAreaModel model, int currentUserId, bool trainingsMultiMandator)
        {
            // The id is made here, not by the database, so on success it can be returned without
            // reading the row back.
            Guid id = Guid.NewGuid();
            // Only creation sends the multi-mandator flag; Save appends its common parameters to
            // whatever list it is given.
            var result = Save("sp_NewTopicArea", id, model, currentUserId, new List<SqlParameter>
            {
                new SqlParameter("@trainingsMultiMandator", SqlDbType.Bit) { Value = trainingsMultiMandator }
            });
            return result.Failure ? Result.Fail<Guid>(result.Error) : Result.Ok(id);
        }

        /// <summary>
        /// Updates the topic area and returns it as stored.
        /// </summary>
        public Result<TopicArea> Update(TopicAreaModel model, int currentUserId)
        {
            // model.Id.Value throws InvalidOperationException when the model has no id, so Update
            // needs the model of an existing topic area.
            var result = Save("sp_UpdateTopicArea", model.Id.Value, model, currentUserId, new List<SqlParameter>());
            // The row is read again so the caller gets what the procedure stored; if that read
            // fails, the result is a failure even though the update went through.
            return result.Failure ? Result.Fail<TopicArea>(result.Error) : GetTopicAreaNonLocalized(model.Id.Value);
        }

        /// <summary>
        /// Whether no other topic area uses the tag.
        /// </summary>
        public Result<bool> IsTagUnique(Guid id, string tag)
        {
            try
            {
                using (var db = new DbAccess())
                {
                    object count = db.ExecuteScalar("sp_GetTopicAreaTagCount", new List<SqlParameter>
                    {
                        new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
                        new SqlParameter("@tag", SqlDbType.NVarChar) { Value = tag }
                    });
                    // A null or DBNull scalar counts as zero, so a procedure that returns no value
                    // reports the tag as unique; for example, a count of 0 gives true and a count
                    // of 1 gives false.
                    return Result.Ok(count == null || count == DBNull.Value || Convert.ToInt32(count) == 0);
                }
            }
            catch (SqlException e)
            {
                log.Error("sp_GetTopicAreaTagCount failed", e);
                return Result.Fail<bool>("SqlException occurred calling sp_GetTopicAreaTagCount, check the log for details.");
            }
        }

        /// <summary>
        /// The items of the topic area with their sort order.
        /// </summary>
        public static List<KeyValuePair<Guid, int>> GetTopicAreaItems(Guid topicAreaId, Guid mandatorId)
        {
            // Same reader as the curriculum offers; only the procedure name differs.
            return GetAssignments("sp_GetTopicAreaItems", topicAreaId, mandatorId);
        }

        /// <summary>
        /// The curriculum education offers of the topic area with their sort order.
        /// </summary>
        public static List<KeyValuePair<Guid, int>> GetTopicAreaCurriculumEduOffers(Guid topicAreaId, Guid mandatorId)
        {
            return GetAssignments("sp_GetTopicAreaCurriculumEduOffers", topicAreaId, mandatorId);
        }

        /// <summary>
        /// Replaces the items of the topic area by the given ones, in the given sort order.
        /// </summary>
        public static void AssignItemsToTopicArea(Guid topicAreaId, List<KeyValuePair<Guid, int>> items, Guid mandatorId)
        {
            // Same writer as for curriculum offers; only the procedure name differs.
            Assign("sp_AssignItemsToTopicArea", topicAreaId, items, mandatorId);
        }

        /// <summary>
        /// Replaces the curriculum education offers of the topic area by the given ones.
        /// </summary>
        public static void AssignCurriculumEduOffersToTopicArea(Guid topicAreaId, List<KeyValuePair<Guid, int>> eduOffers, Guid mandatorId)
        {
            Assign("sp_AssignCurriculumEduOffersToTopicArea", topicAreaId, eduOffers, mandatorId);
        }

        private static List<KeyValuePair<Guid, int>> GetAssignments(string procedure, Guid topicAreaId, Guid mandatorId)
        {
            using (IDbConnection connection = Database.CreateConnection())
            {
                connection.Open();
                // Each row needs the columns id (uniqueidentifier) and sortOrder (int); the casts
                // on the dynamic row throw at run time if either column is missing or NULL.
                return connection.Query(procedure, new { topicArea_id = topicAreaId, mandator_id = mandatorId },
                        null, true, Database.CommandTimeout, CommandType.StoredProcedure)
                    .Select(row => new KeyValuePair<Guid, int>((Guid)row.id, (int)row.sortOrder)).ToList();
            }
        }

        private static void Assign(string procedure, Guid topicAreaId, List<KeyValuePair<Guid, int>> assignments, Guid mandatorId)
        {
            using (var db = new DbAccess())
            {
                // DbUtil.Param turns the whole list into one parameter, so every pair reaches the
                // procedure in a single call.
                db.Execute(procedure, new List<SqlParameter>
                {
                    new SqlParameter("@topicArea_id", SqlDbType.UniqueIdentifier) { Value = topicAreaId },
                    new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId },
                    DbUtil.Param("@assignments", assignments)
                });
            }
        }

        private static Result Save(string procedure, Guid id, TopicAreaModel model, int currentUserId, List<SqlParameter> parameters)
        {
            // AddRange changes the caller's list, leaving the caller-specific parameters in front.
            // The three LocalizedTexts.Save calls run while this array is built, before the topic
            // area procedure, so the texts are already stored if that procedure then fails.
            parameters.AddRange(new[]
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = id },
                new SqlParameter("@title_id", SqlDbType.UniqueIdentifier) { Value = LocalizedTexts.Save(model.LocalizedTitleId, model.LocalizedTitles) },
                new SqlParameter("@titleForLearners_id", SqlDbType.UniqueIdentifier) { Value = LocalizedTexts.Save(model.LocalizedTitleForLearnersId, model.LocalizedTitlesForLearners) },
                new SqlParameter("@description_id", SqlDbType.UniqueIdentifier) { Value = LocalizedTexts.Save(model.LocalizedDescriptionId, model.LocalizedDescriptions) },
                new SqlParameter("@imageFile_id", SqlDbType.UniqueIdentifier) { Value = (object)model.ImageFileId ?? DBNull.Value },
                new SqlParameter("@tag", SqlDbType.NVarChar) { Value = (object)model.Tag ?? DBNull.Value },
                new SqlParameter("@isLinkGenerated", SqlDbType.Bit) { Value = model.IsLinkGenerated },
                new SqlParameter("@sortOrder", SqlDbType.Int) { Value = model.SortOrder },
                new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId }
            });
            using (var db = new DbAccess())
            {
                int res = db.Execute(procedure, parameters);
                // Only the DbAccess success code counts as success; any other return value becomes
                // a failure that names the procedure and the value.
                return res == (int)DbAccess.ReturnCode.Success ? Result.Ok() : Result.Fail(string.Format("Call to {0} failed with return value {1}", procedure, res));
            }
        }
    }
}
