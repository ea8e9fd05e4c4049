/*
 * Static data-access helpers for items, run through stored procedures with Dapper or the older
 * DbAccess wrapper. Some helpers load what a learner sees: assigned item tiles, topic area
 * filters, mail recipient data and EduCatalog details. The blocking helpers lock and unlock items
 * for a user, check whether an item is blocked, and turn the procedure's blocking flags into lock
 * icons. Each call opens and disposes its own connection, so no state is shared between calls.
 * GetBlockedItemReasons depends on GetBlockingReasons and reports a failure from it by returning
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.ItemBooking;
using Veldabex.BizObjects.Linker;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;
using Veldabex.DataAccess.DataSourceSpecifications;
using Veldabex.Web.ViewModel;
using Veldabex.Web.ViewModel.ListEntries;
using Veldabex.Web.UI.ViewModel.Tabs;
using WELRODOR.Utils;

namespace Veldabex.BizObjects {
    /// <summary>
    /// The biz object for item information
    /// </summary>
    public sealed partial class BOItems : IItemData {

        #region Assigned Items        
        /// <summary>
        /// Retrieves info about trainings (assigned, availablePerRequest and reassigned (i.e. trainings to re-assign)) from the Database
        /// </summary>
        /// <param name="userId">ID of the user to retrieve assigned Trainings for</param>
        /// <param name="pageIndex"></param>
        /// <param name="recordsPerPage"></param>
        /// <param name="topicAreaId"></param>
        /// <param name="itemType"></param>
        /// <param name="statusFilter">List of Enums of type ProgressState</param>
        /// <param name="urlRoot">Current hostname, used to build the redirection link</param>
        /// <param name="mandatorId"></param>
        /// <param name="requestUrl"></param>
        /// <returns>A list of tile data for assigned trainings</returns>
        public static List<DirectAssignedTileEntry> GetAssignedItemTileEntries(int userId,
            Guid? mandatorId, int pageIndex, int recordsPerPage, string urlRoot, Uri requestUrl,
             Guid? topicAreaId = null,
             ItemType? itemType = ItemType.Unknown,
            List<ProgressState> statusFilter = null) {

            // Undefined maps to null so the procedure applies no item type filter, and a null
            // status list sends an empty table, which filters nothing. The ProgressState values
            // are cast to int and sent as the "value" column of dbo.typeIntList.
            DynamicParameters parameters = new DynamicParameters(new {
                user_id = userId,
                mandatorId = mandatorId,
                PageIndex = pageIndex,
                PageSize = recordsPerPage,
                TopicAreaId = topicAreaId,
                ItemType = (itemType == ItemType.Unknown) ? null : itemType,
                ProgressStateFilterList = (statusFilter ?? new List<ProgressState>()).Cast<int>().ToList().ConvertToDataTable("value").
                                                 AsTableValuedParameter("dbo.typeIntList")
            });
            // Declared as an Int32 output parameter on the procedure call; Dapper fills output
            // values only after the command has run.
            parameters.Add("@recordsInDatabase", dbType: DbType.Int32, direction: ParameterDirection.Output);

            // The user is loaded once per call. Its resource strings, mandator and identity then
            // serve every row, so the loop below makes no further user lookups.
            var appUser = AppUser.Get(userId);

            // A method-group delegate over the user's ResourceString, handed to each tile entry so
            // it can localise its own text.
            Func<string, string> function = appUser.ResourceString;

            // The query is materialised with ToList inside the using block, so every row is read
            // and mapped before the connection is disposed.
            using (var connection = Database.CreateConnection()) {

                connection.Open();

                // Each dynamic row is wrapped in an AssignmentEntry, which the tile entry is built
                // from, with its image and info link and its type's title. The paging itself is done
                // by the procedure through PageIndex and PageSize.
                return connection.Query("sp_TileAssignedItems", parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                    .Select(row => {
                        // AssignmentEntry reads the dynamic row's columns; a column missing from
                        // the procedure's result would surface here, not at the query.
                        var entry = new AssignmentEntry(row);
                        // Only items with an ImageFileId get an image URL; otherwise the tile gets
                        // null and no file lookup is made.
                        string imageUrl = entry.ImageFileId != null ? BOFiles.GetFileURL(urlRoot, entry.ImageFileId.ToString(), true) : null;
                        // The item type is cast straight to LinkedObjectType, so the two enums
                        // must share numeric values for the info link to target the right object
                        // kind.
                        string infoUrl = LinkerFactory.CreateGenerator(new LinkSpecification(ItemLinkType.Info) { LinkedObjectId = entry.ItemId, LinkedObjectType = (LinkedObjectType)entry.ItemType },
                            appUser.Mandator, appUser, requestUrl, urlRoot).GenerateLink();
                        // The start and end dates are passed through unchanged, as read from the
                        // row.
                        var itemEntry = new DirectAssignedTileEntry(entry.ItemId, entry.ItemType, imageUrl, entry.Title, entry.Description,
                            infoUrl, entry.StartDate, entry.EndDate, function);

                        return itemEntry;
                    }).ToList();
            }
        }

        /// <summary>
        /// Retrieves topic areas that are assigned to user  from the Database using sp_FiltersUserTopicAreas 
        /// </summary>
        /// <param name="userId">ID of the user </param>
        /// <param name="languageId"></param>
        /// <param name="fallbackLanguageId"></param>
        /// <returns>Dictionary containing topic areas Guids and titles</returns>
        public static Dictionary<Guid, string> AssignedTopicAreaFilter(
            int userId, int languageId, int fallbackLanguageId) {

            // The connection is opened explicitly and disposed by the using block when the
            // dictionary has been built.
            using (IDbConnection connection = Database.CreateConnection()) {

                connection.Open();

                // Each row's id is converted through ToString into a Guid, and titleForLearner
                // becomes the value. The procedure gets both languages, so any fallback choice
                // happens there. A duplicate id would make ToDictionary throw, so the procedure
                // must return each topic area once.
                return connection.Query("sp_FiltersUserTopicAreas",
                    new { UserId = userId, LanguageId = languageId, FallbackLanguageId = fallbackLanguageId }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure)
                    .ToDictionary(
                        row => new Guid(row.id.ToString()),
                        row => (string)row.titleForLearner);
            }
        }

        #endregion

        #region Mail
        /// <summary>
        /// Retrieves mail recipients for item mail from the database
        /// </summary>
        /// <param name="bookingContext"></param>
        /// <returns></returns>
        public static Result<MailRecipient> GetItemMailRecipientData(IItemBookingContext bookingContext) {

            // Kept in a constant so the log text and the failure message name the same procedure
            // that was called.
            const string storedProcedure = "sp_GetItemMailRecipientData";

            using (var connection = Database.CreateConnection()) {

                // Opening happens before the try, so a failure to connect is not turned into a
                // failed Result; it propagates to the caller.
                connection.Open();

                try {

                    // Only the booking context's user id is sent, wrapped in a one-row
                    // dbo.typeIntList. QueryFirstOrDefault takes the first row, and when no row
                    // comes back the Result is still Ok but holds null.
                    return Result.Ok(connection.QueryFirstOrDefault<MailRecipient>(storedProcedure,

                      new {
                          userIds = new List<int> { bookingContext.UserId }.ConvertToDataTable("value").
                                                           AsTableValuedParameter("dbo.typeIntList")
                      }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure));
                }
                catch (SqlException e) {
                    // Only SqlException is turned into a failed Result; any other exception leaves
                    // the method.
                    var errorMessage = string.Format("SQL Exception occurred when executing '{0}'", storedProcedure);
                    log.Error(errorMessage, e);
                    return Result.Fail<MailRecipient>(errorMessage);
                }
            }
        }
        #endregion

        #region EduCatalog

        /// <summary>
        /// Retrieves the data of an EduCatalog item.
        /// </summary>
        /// <param name="item_id">Id of the EduCatalog</param>
        /// <param name="version">EduCatalog version</param>
        /// <param name="user_id">User Id to retrieve the Status and if the current user is a manager for the EduCatalog</param>
        /// <returns></returns>
        public static System.Data.DataRow GetEduCatalogItemInfo(Guid item_id, int? version, int? user_id) {
            // The DbAccess instance holds its own connection, which the finally block closes
            // whatever the outcome.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> sqlParams = new List<SqlParameter>();

            sqlParams.Add(new SqlParameter("@item_id", item_id));
            // Version and user id are sent only when given, so the procedure uses its own defaults
            // for absent parameters instead of receiving explicit NULLs.
            if (version != null) {
                sqlParams.Add(new SqlParameter("@version", version));
            }
            if (user_id != null) {
                sqlParams.Add(new SqlParameter("@user_id", user_id));
            }

            try {
                // Only the first table of the returned data set is inspected.
                DataTable dt = dbAccess.GetDataSetRows("sp_GetEduCatalogItemInfo", sqlParams).Tables[0];
                //if found
                if (dt != null && dt.Rows.Count == 1) {
                    // The row is returned only when exactly one row matches. Zero rows, or several
                    // rows such as ambiguous versions, both end in the null return below.
                    return dt.Rows[0];
                }
            }
            finally {
                // Runs after the row has been chosen, even if the query threw.
                dbAccess.CloseConnection();
            }

            //not found
            return null;

        }

        #endregion

        #region Miscellaneous
        /// <summary>
        /// Builds an auto tag from the mandator's ItemAutoTagPattern, or returns null when the
        /// mandator has none. The item type's label comes from a resource key built from the enum
        /// name, for example "AdminTool.MailTemplates.Lists.ItemType.Module" for ItemType.Module.
        /// </summary>
        public static string GetTagTemplateForItems(AppUser currentUser, ItemType itemType, string titleTag) {
            string itemTypeString = currentUser.Mandator.ResourceString("AdminTool.MailTemplates.Lists.ItemType." + itemType.ToString());

            // An empty pattern counts as unset, just like null.
            if (!string.IsNullOrEmpty(currentUser.Mandator.ItemAutoTagPattern)) {
                // Each placeholder is replaced by plain text. {currentYear} uses the server's
                // local clock. {itemTitleMax24} keeps titles under 25 characters whole and cuts
                // longer ones to 24, so a 30-character title keeps its first 24 characters. {nnnn}
                // becomes a literal "%". Placeholders not listed stay as written.
                return currentUser.Mandator.ItemAutoTagPattern
                    .Replace("{currentYear}", DateTime.Now.Year.ToString())
                    .Replace("{itemType}", itemTypeString)
                    .Replace("{itemTitleMax24}", (titleTag.Length < 25) ? titleTag : titleTag.Substring(0, 24))
                    .Replace("{nnnn}", "%");
            }

            return null;
        }

        /// <summary>
        /// Returns the Ids of all users the training is available for.
        /// The DataSource is the sp_GetAllUsersIdsAvailableForTraining on the database. 
        /// </summary>
        /// <returns>List of user Ids</returns>

        public static List<int> GetAllUsersIdsAvailableForTraining(Guid trainingId) {
            // Same pattern as the item variant below, but against the training-specific procedure;
            // the Guid is sent under the parameter name itemId.
            using (IDbConnection connection = Database.CreateConnection()) {
                connection.Open();

                string storedProcedure = "sp_GetAllUsersIdsAvailableForTraining";

                // The positional arguments are: no transaction, buffered reading, the shared
                // command timeout, and stored-procedure mode. Each row's single column is mapped
                // to an int.
                return connection.Query<int>(storedProcedure,
                    new {
                        itemId = trainingId
                    },
                    CommandValues.TransactionNotUsed,
                    true,
                    Database.CommandTimeout,
                    CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Returns the Ids of all users the item is available for.
        /// The DataSource is the sp_GetAllUsersIdsAvailableForItem on the database. 
        /// </summary>
        /// <returns>List of user Ids</returns>

        public static List<int> GetAllUsersIdsAvailableForItem(Guid itemId) {
            // Differs from the training lookup only in the procedure called; the result is the
            // list of user ids exactly as the procedure returns them.
            using (IDbConnection connection = Database.CreateConnection()) {
                connection.Open();

                string storedProcedure = "sp_GetAllUsersIdsAvailableForItem";

                return connection.Query<int>(storedProcedure,
                    new {
                        itemId = itemId
                    },
                    CommandValues.TransactionNotUsed,
                    true,
                    Database.CommandTimeout,
                    CommandType.StoredProcedure).ToList();
            }
        }
        #endregion

        #region Blocking items

        /// <summary>
        /// Convenience overload that applies a one-second lock timeout, passed to the procedure as
        /// 1000 milliseconds.
        /// </summary>
        public static bool LockUserItem(int userId, params Guid[] itemIds)
        {
            return LockUserItem(userId, 1000, itemIds);
        }

        /// <summary>
        /// Asks sp_LockUserItemCreate to lock all given items for the user in one call, passing the
        /// Guids as a dbo.typeGuidList table. The timeout is handed to the procedure, which decides
        /// how it is applied. Any exception, including failure to connect, is logged and reported
        /// as false, so callers cannot tell a refused lock from an error.
        /// </summary>
        public static bool LockUserItem(int userId, int lockTimeoutMilliseconds, params Guid[] itemIds)
        {
            try
            {
                var parameters = new DynamicParameters(new
                {
                    userId = userId,
                    lockTimeoutMilliseconds = lockTimeoutMilliseconds,
                    items = itemIds.ToList().ConvertToDataTable("value").AsTableValuedParameter("dbo.typeGuidList")
                });

                // The same name is used to declare the output parameter and to read it back, so
                // the two cannot drift apart.
                const string outputParamName = "@succeeded";
                parameters.Add(outputParamName, dbType: DbType.Boolean, direction: ParameterDirection.Output);

                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    connection.Execute("sp_LockUserItemCreate",
                        parameters,
                        commandTimeout: Database.CommandTimeout,
                        commandType: CommandType.StoredProcedure);

                    // Output parameters are populated only after Execute returns, so this read
                    // must come after the call. The bit the procedure sets becomes the method's
                    // result.
                    return parameters.Get<bool>(outputParamName);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }

            return false;
        }

        /// <summary>
        /// Counterpart of LockUserItem, calling sp_LockUserItemDelete with the same table of Guids.
        /// It sends no timeout and follows the same rule of logging any exception and returning
        /// false.
        /// </summary>
        public static bool UnlockUserItem(int userId, params Guid[] itemIds)
        {
            try
            {
                var parameters = new DynamicParameters(new
                {
                    userId = userId,
                    items = itemIds.ToList().ConvertToDataTable("value").AsTableValuedParameter("dbo.typeGuidList")
                });

                const string outputParamName = "@succeeded";
                parameters.Add(outputParamName, dbType: DbType.Boolean, direction: ParameterDirection.Output);

                using (var connection = Database.CreateConnection())
                {
                    connection.Open();
                    connection.Execute("sp_LockUserItemDelete",
                        parameters,
                        commandTimeout: Database.CommandTimeout,
                        commandType: CommandType.StoredProcedure);

                    // True only when the procedure reports success through @succeeded.
                    return parameters.Get<bool>(outputParamName);
                }
            }
            catch (Exception e)
            {
                log.Error(e);
            }

            return false;
        }

        /// <summary>
        /// Returns whether an item is blocked for the user.
        /// </summary>
        /// <returns>bool</returns>
        public static bool IsItemBlocked(Guid itemId, ItemType itemType, int userId,
            Guid? moduleId = null, Guid? eduOfferId = null)
        {
            // The item type goes to the procedure as its integer value. Module and EduOffer ids
            // are optional and sent as NULL when absent, which lets the procedure judge the item
            // without that context.
            var parameters = new DynamicParameters(new
            {
                user_id = userId,
                item_id = itemId,
                item_type = (int)itemType,
                module_id = moduleId,
                edu_offer_id = eduOfferId
            });

            // Captures the procedure's RETURN status rather than a result set or output parameter.
            parameters.Add("@return", dbType: DbType.Int32, direction: ParameterDirection.ReturnValue);

            using (var connection = Database.CreateConnection())
            {
                connection.Open();
                connection.Execute("sp_IsItemBlocked",
                    parameters,
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.StoredProcedure);

                // Read as a nullable int. Unlike the lock helpers, this method catches nothing, so
                // database errors reach the caller.
                var retValue = parameters.Get<int?>("@return");

                // Any value other than 0 counts as blocked: 1, any other non-zero status, and also
                // null, because null != 0 is true for a nullable int.
                return retValue != 0;
            }
        }

        public static bool IsWbtOrDocumentConnectedAndNotBlockedForUser(int userId, Guid itemId)
        {
            // Uses the older DbAccess path with plain SqlParameters instead of Dapper.
            var parameters = new List<SqlParameter>(1) {
                new SqlParameter("@UserId", userId),
                new SqlParameter("@ItemId", itemId)
            };

            var dbAccess = new DbAccess();
            try
            {
                // The item counts as connected and unblocked only when Execute yields exactly 1;
                // any other value means false.
                var returnValue = dbAccess.Execute("sp_IsItemConnectedAndNotBlockedForUser", parameters);
                return returnValue == 1;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #region GetBlockedItemReasons

        /// <summary>
        /// Reads the single row of blocking flags for a user and item, optionally scoped to a
        /// module or EduOffer. Single() throws on zero rows or on more than one row; that error,
        /// and any database error, is logged and returned as a failed Result carrying the exception
        /// message.
        /// </summary>
        public static Result<BlockingReasons> GetBlockingReasons(int userId, Guid itemId, Guid? moduleId = null, Guid? eduOfferId = null)
        {
            try
            {
                using (IDbConnection connection = Database.CreateConnection())
                {
                    connection.Open();
                    return Result.Ok(connection.Query<BlockingReasons>("sp_GetBlockedItemReasons",
                        new
                        {
                            user_id = userId,
                            item_id = itemId,
                            module_id = moduleId,
                            edu_offer_id = eduOfferId
                        },
                        CommandValues.TransactionNotUsed,
                        true, //buffered
                        Database.CommandTimeout,
                        CommandType.StoredProcedure).Single());
                }
            }
            catch (Exception e)
            {
                log.Error("Unhandled exception querying sp_GetBlockedItemReasons: ", e);
                return Result.Fail<BlockingReasons>(e.Message);
            }
        }

        #endregion

        /// <summary>
        /// Turns the blocking flags into lock icons for the UI. It returns null when the flags
        /// cannot be read, and an empty list when nothing blocks the item. Module-level reasons are
        /// checked first; if any applies, every item-level reason is skipped. For example, an
        /// override value of 2 together with an item precondition yields only the recertification
        /// icon.
        /// </summary>
        public static List<BlockedIcon> GetBlockedItemReasons(Guid itemId, Guid? moduleId, IAppUser user,
            string urlRoot, Uri requestUrl, Func<string, string> resourceString, Guid? eduOfferId = null)
        {
            var res = GetBlockingReasons(user.UserId, itemId, moduleId, eduOfferId);
            if (res.Failure)
            {
                // Callers must tell this null apart from an empty list, which means the item is
                // not blocked.
                log.Error($"Failed to retrieve blocking reasons: '{res.Error}'");
                return null;
            }

            var blockingReasons = res.Value;

            var list = new List<BlockedIcon>();

            var doNotApplyItemSpecificStuff = false;

            // The info link is built once, with the item type taken from the procedure's row
            // rather than from the caller. It is used only for the icons that link somewhere, and
            // only when a module id is given.
            var link = LinkerFactory.CreateGenerator(new LinkSpecification(ItemLinkType.Info, ItemLinkType.Direct) { LinkedObjectId = itemId, LinkedObjectType = (LinkedObjectType)blockingReasons.ItemType }, BOMandator.GetMandator(user.MandantId), user, requestUrl, urlRoot)
                .GenerateLink();

            // The voluntary-override codes pick the tooltip: 1 means requalification, 2
            // recertification and 3 both. The codes exclude one another, so at most one of these
            // three icons is added.
            if (blockingReasons.isBlockedByModuleReadyForVoluntaryOverride == 1)
            {
                doNotApplyItemSpecificStuff = true;
                list.Add(new BlockedIcon()
                {
                    ToolTip = resourceString("LearnerDesktop.Content.BlockedItem.Requalification.Tooltip"),
                    CssClass = "LD_Sprite_IconLock Conditions Precondition",
                });
            }

            if (blockingReasons.isBlockedByModuleReadyForVoluntaryOverride == 2)
            {
                doNotApplyItemSpecificStuff = true;
                list.Add(new BlockedIcon()
                {
                    ToolTip = resourceString("LearnerDesktop.Content.BlockedItem.Recertification.Tooltip"),
                    CssClass = "LD_Sprite_IconLock Conditions Precondition",
                });
            }

            if (blockingReasons.isBlockedByModuleReadyForVoluntaryOverride == 3)
            {
                doNotApplyItemSpecificStuff = true;
                list.Add(new BlockedIcon()
                {
                    ToolTip = resourceString("LearnerDesktop.Content.BlockedItem.RequalificationAndRecertification.Tooltip"),
                    CssClass = "LD_Sprite_IconLock Conditions Precondition",
                });
            }


            // The tooltip key depends on whether the blocked item is itself a module or an item
            // inside a module whose precondition is unmet.
            if (blockingReasons.isModuleBlockedByPrecondition == 1)
            {
                doNotApplyItemSpecificStuff = true;
                list.Add(new BlockedIcon()
                {
                    ToolTip = resourceString(blockingReasons.ItemType == ItemType.Module
                        ? "LearnerDesktop.Content.BlockedModule.Precondition"
                        : "LearnerDesktop.Content.BlockedItem.ModulePrecondition"),
                    CssClass = "LD_Sprite_IconLock Conditions Precondition"
                });
            }

            // This field is a plain bool, unlike the nullable flags further down. Keys containing
            // "Search" are used when no module id is given, which is the context of items shown
            // without a module.
            if (blockingReasons.isBlockedByModuleTimeRestriction)
            {
                doNotApplyItemSpecificStuff = true;
                list.Add(new BlockedIcon()
                {
                    ToolTip = resourceString(moduleId == null
                        ? "LearnerDesktop.Content.Search.BlockedItem.TimeRestriction"
                        : "LearnerDesktop.Content.BlockedItem.TimeRestriction"),
                    CssClass = "LD_Sprite_IconLock Conditions TimeRestriction"
                });
            }

            // Item-specific reasons are shown only when no module-level reason applied, so the
            // icons never mix the two levels.
            if (!doNotApplyItemSpecificStuff)
            {
                // With a module id, the icon links to the item's Conditions tab inside that
                // module; without one, the link is an empty string.
                if (blockingReasons.isBlockedByItemPrecondition)
                    list.Add(new BlockedIcon()
                    {
                        ToolTip = resourceString(moduleId == null
                           ? "LearnerDesktop.Content.Search.BlockedItem.Precondition"
                           : "LearnerDesktop.Content.BlockedItem.Precondition"),
                        CssClass = "LD_Sprite_IconLock Conditions Precondition",
                        NavigationUrl = moduleId == null
                                        ? string.Empty
                                        : link.AddQueryParam(UrlParams.Module, moduleId.Value, true)
                                               .AddQueryParam("tabname", ItemInfoTab.TabNames.Conditions,
                                                              true)
                    });

                // Uses the same resource keys as the module time restriction, and carries no
                // navigation URL.
                if (blockingReasons.isBlockedByItemTimeRestriction)
                    list.Add(new BlockedIcon()
                    {
                        ToolTip = resourceString(moduleId == null
                            ? "LearnerDesktop.Content.Search.BlockedItem.TimeRestriction"
                            : "LearnerDesktop.Content.BlockedItem.TimeRestriction"),
                        CssClass = "LD_Sprite_IconLock Conditions TimeRestriction"
                    });

                // The flag is nullable; null is treated as false. With a module id, the icon links
                // to the Recommendations tab.
                if (blockingReasons.isLearningPaths != null && (bool)blockingReasons.isLearningPaths)
                    list.Add(new BlockedIcon()
                    {
                        ToolTip = resourceString(moduleId == null
                            ? "LearnerDesktop.Content.Search.BlockedItem.LearningRecommendation"
                            : "LearnerDesktop.Content.BlockedItem.LearningRecommendation"),
                        CssClass = "LD_Sprite_IconLock Conditions LearningRecommendation ",
                        NavigationUrl = moduleId == null
                            ? string.Empty
                            : link.AddQueryParam(UrlParams.Module, moduleId.Value, true)
                              .AddQueryParam("tabname", ItemInfoTab.TabNames.Recommendations,
                                       true)
                    });

                // A null value is treated as false. The tooltip is the same whether or not a
                // module id is given.
                if (blockingReasons.isMaxExecutionsExceeded != null && (bool)blockingReasons.isMaxExecutionsExceeded)
                    list.Add(new BlockedIcon()
                    {
                        ToolTip = resourceString("LearnerDesktop.Content.BlockedItem.MaxTestExecutionsReached"),
                        CssClass = "LD_Sprite_IconLock Conditions MaxExecutions"
                    });
            }

            // Icons appear in the order the checks run: override, module precondition, module time
            // restriction, then the item-level reasons.
            return list;
        }
        #endregion
    }
}
