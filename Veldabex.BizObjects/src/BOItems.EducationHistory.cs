/*
 * Builds the education-history tile entries for one user. It reads the mandator's settings, passes
 * them with the user and page size to the sp_TileEducationCard stored procedure, and maps each
 * returned row into an EducationHistoryTileEntry.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Dapper;

using WELRODOR.Utils;
using Veldabex.Core.Enums;
using Veldabex.BizObjects.DataAccess;
using Veldabex.DataAccess;
using Veldabex.Ims;
using Veldabex.Web.ViewModel.ListEntries;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// Returns one tile entry per row the procedure yields for this user and mandator, with at
        /// most recordsPerPage rows requested.
        /// </summary>
        public static List<EducationHistoryTileEntry> GetEducationHistoryItemTileEntries(
            int userId,
            Guid mandatorId,
            int recordsPerPage,
            Func<string, string> resourceString,
            string urlRoot
        )
        {
            #region "Get mandator information"
            // The mandator supplies the language sent to the procedure and the five flags that
            // choose which history categories are included.
            var mandator = BOMandator.GetMandator(mandatorId);
            #endregion

            var sqlParams = new DynamicParameters(new
            {
                pUserId = userId,
                pMandatorId = mandatorId,
                pLanguageId = mandator.DefaultLanguageId,
                pPageSize = recordsPerPage,
                pDisplayLearningPrograms = mandator.EducationCardDisplayHistoryOfLearningPrograms,
                pDisplayTests = mandator.EducationCardDisplayHistoryOfTest,
                pDisplayTrainings = mandator.EducationCardDisplayHistoryOfTrainings,
                pDisplayDocuments = mandator.EducationCardDisplayHistoryOfDocuments,
                pDisplayModules = mandator.EducationCardDisplayHistoryOfModules
            });

            // Registered as an output parameter so the procedure can report its total row count
            // alongside the page.
            sqlParams.Add("@recordsInDatabase", dbType: DbType.Int32, direction: ParameterDirection.Output);

            // ReSharper disable once UnusedVariable
            var dummyUser = AppUser.Get(userId, false);

            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // Without a generic type argument, Dapper returns dynamic rows, so the columns
                // below are read by name.
                var agendaItems = conn.Query(
                    "sp_TileEducationCard",
                    sqlParams,
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure
                );

                // A null type maps to ItemType 100, a null version stays null, and an image file
                // id becomes a URL under urlRoot. ToList builds the list before the connection is
                // disposed.
                var entries = agendaItems.Select(x => new EducationHistoryTileEntry(
                    (Guid)x.id,
                    (Guid)x.item_id,
                    x.type != null ? (ItemType)CommonHelper.GetInt(x.type.ToString()) : (ItemType)100,
                    (int?)(x.version != null ? CommonHelper.GetInt(x.version.ToString()) : null),
                    (string)(x.image_file_id != null ? BOFiles.GetFileURL(urlRoot, x.image_file_id.ToString(), true) : null),
                    x.titleForLearner.ToString(),
                    x.description
                )).ToList();

                return entries;
            }
        }
    }
}
