/*
 * Static helpers for learning items: they classify item types, check tag uniqueness and date
 * availability, read assignments, and save an item together with its catalog, rating and
 * recertification settings. Nearly every method fills a list of SqlParameter values, runs one
 * stored procedure through DbAccess, and returns the first result table, a mapped collection or a
 * flag. The connection is released either by a using block or by CloseConnection in a finally.
 * GetAvailabilityOrgUnitsForEduCatalog goes through Dapper on a connection from
 * Database.CreateConnection instead. SaveItem is the central write path: it sets a default global
 * right for new items, trims titles, sends only the optional values that are set, turns the
 * procedure's -1 result into a concurrency error and clears search results for the saved id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using WELRODOR.Utils;
using System.Web;
using log4net;
using System.Reflection;
using System.Data;
using Dapper;
using Veldabex.Core.Enums;
using Veldabex.Core.DTO;
using Veldabex.BizObjects.DataAccess;
using Veldabex.DataAccess;
using viwHelper = WELRODOR.Utils.CommonHelper;

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
        /// Because this is a const, its value is compiled into every calling assembly, so changing
        /// it only takes effect in callers after they are rebuilt.
        /// </summary>
        public const int DEFAULT_LANG = 1031;

        /// <summary>
        /// Each access returns _scoreableItemTypes.Value itself, so all callers receive that same
        /// list reference rather than a copy.
        /// </summary>
        public static List<ItemType> ScorableItemTypes => _scoreableItemTypes.Value;

        /// <summary>
        /// Accepts either the numeric value or the exact member name, and tries the numeric form
        /// first. For example, "EXAM" fails Int32.Parse and is then resolved by name to
        /// ItemType.EXAM. A lowercase "exam" fails both steps and throws
        /// ArgumentOutOfRangeException, because Enum.IsDefined matches names case-sensitively. A
        /// null input throws from Enum.IsDefined.
        /// </summary>
        public static ItemType ParseItemType(string itemType)
        {
            // Any exception from Int32.Parse is swallowed so that non-numeric input can fall
            // through to the name lookup below.
            try
            {
                return (ItemType)Int32.Parse(itemType);
            }
            catch { }

            // Checking with IsDefined before Enum.Parse lets an unknown name surface as
            // ArgumentOutOfRangeException with the offending text, instead of the
            // ArgumentException that Enum.Parse would throw.
            if (!Enum.IsDefined(typeof(ItemType), itemType))
            {
                throw new ArgumentOutOfRangeException(string.Format("{0} is not a valid ItemType", itemType));
            }

            return (ItemType)Enum.Parse(typeof(ItemType), itemType);
        }
        /// <summary>
        /// Returns true for exactly seven types: Training, E_LEARNING, INTERACTIVE_STUDY,
        /// QUESTIONNAIRE, EXAM, Course and SURVEY. Every other ItemType, including any member added
        /// later, falls to default and yields false.
        /// </summary>
        public static bool IsItemTypeWithStatus(ItemType itemType)
        {
            switch (itemType)
            {
                case (ItemType.Training):
                case (ItemType.E_LEARNING):
                case (ItemType.INTERACTIVE_STUDY):
                case (ItemType.QUESTIONNAIRE):
                case (ItemType.EXAM):
                case (ItemType.Course):
                case (ItemType.SURVEY):
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Holds the same seven cases as IsItemTypeWithStatus, but as a separate switch. Adding a
        /// type to one method therefore does not change the result of the other.
        /// </summary>
        public static bool IsItemTypeWithDependencies(ItemType itemType)
        {
            switch (itemType)
            {
                case (ItemType.Training):
                case (ItemType.E_LEARNING):
                case (ItemType.INTERACTIVE_STUDY):
                case (ItemType.QUESTIONNAIRE):
                case (ItemType.EXAM):
                case (ItemType.Course):
                case (ItemType.SURVEY):
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Returns a column containing an ItemType CSS class which is used to display an icon
        /// </summary>
        public static string GetAdminFormatedItemType(ItemType type, Func<string, string> langSetMapper)
        {
            // The language key is the fixed prefix plus the enum member name; for ItemType.EXAM
            // the key is "AdminTool.General.Lists.ItemType.EXAM".
            string description = langSetMapper.Invoke("AdminTool.General.Lists.ItemType." + type.ToString());

            // The CSS class is the enum name followed by "Type". For EXAM this produces a div with
            // classes "TypeColumn EXAMType" and the translated text as its title attribute.
            return string.Format("<div class='TypeColumn {0}Type' title='{1}'></div>",
                type,
                description);
        }

        /// <summary>
        /// Treats the row as disabled when the database clock is before availableFrom or after
        /// availableTo. A column that is missing from the table or holds DBNull counts as no limit
        /// on that side, so a row with neither column returns false.
        /// </summary>
        public static bool IsDisabledByDate(DataRow testRow)
        {
            // Fast path for a row that has both columns set to DBNull: it returns false without
            // querying the database time.
            if (testRow.Table.Columns.Contains("availableFrom") && testRow.Table.Columns.Contains("availableTo")
                && testRow["availableFrom"].Equals(DBNull.Value) && testRow["availableTo"].Equals(DBNull.Value))
            {
                return false;
            }

            if (testRow.Table.Columns.Contains("availableFrom") && !testRow["availableFrom"].Equals(DBNull.Value))
            {
                DateTime availableFrom = (DateTime)testRow["availableFrom"];

                // The comparison is strict, so a row whose availableFrom equals the current
                // database time is already available. The database time is read again for each
                // bound that is checked.
                if (Database.GetDatabaseTime().Ticks < availableFrom.Ticks)
                {
                    return true;
                }
            }

            if (testRow.Table.Columns.Contains("availableTo") && !testRow["availableTo"].Equals(DBNull.Value))
            {
                DateTime availableTo = (DateTime)testRow["availableTo"];

                // Also strict: a row is still enabled at exactly availableTo. For example, with
                // availableTo at 12:00 and a database time of 12:00:01, the row is disabled.
                if (Database.GetDatabaseTime().Ticks > availableTo.Ticks)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks if the tag is not used by another item of the mandator
        /// </summary>
        public static bool IsUniqueItemTag(string tag, Guid item_id, Guid mandator_id)
        {
            // default for int? is null, so this overload never sends @version to the procedure.
            return IsUniqueItemTag(tag, item_id, mandator_id, default);
        }

        /// <summary>
        /// Excludes item_id from the comparison so that an item re-saving its own tag is not
        /// reported as a clash.
        /// </summary>
        private static bool IsUniqueItemTag(string tag, Guid item_id, Guid mandator_id, int? version)
        {
            DbAccess db = new DbAccess();
            List<SqlParameter> list_sqlParams = new List<SqlParameter>();
            list_sqlParams.Add(new SqlParameter("@mandator_id", mandator_id));
            list_sqlParams.Add(new SqlParameter("@tag", tag));
            list_sqlParams.Add(new SqlParameter("@excluded_id", item_id));
            // @version is added only when supplied, so the procedure's own default applies
            // otherwise.
            if (version.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@version", version.Value));
            }
            try
            {
                // A result of 1 from sp_IsItemUniqueTag means another item of the mandator already
                // uses the tag; any other result counts as unique. The finally closes the
                // connection even if Execute throws.
                if (db.Execute("sp_IsItemUniqueTag", list_sqlParams) == 1)
                {
                    return false;
                }
            }
            finally { db.CloseConnection(); }


            return true;
        }

        public static DataTable GetAssignedEduOffers(Guid itemId, Mandator currentMandator, Core.Interfaces.IAppUser currentUser, bool forceAccess = false)
        {
            // to verify the mandator multimandator processing ALWAYS the current mandator id of the item!
            var sqlParameters = new List<SqlParameter>
            {
                new SqlParameter("@item_id", itemId),
                new SqlParameter("@mandator_id", currentMandator.Id),
                new SqlParameter("@multimandator", currentMandator.TrainingsMultiMandator),
                new SqlParameter("@currentUser_id", System.Data.SqlDbType.Int) {Value = currentUser.UserId},
                new SqlParameter("@currentUserIsAuthorizedForAllItems", System.Data.SqlDbType.Bit){Value = forceAccess || currentUser.HasFunction(Function.VIEW_EDUCATION_ADMIN_CONTENT)}
            };

            // First attempt. If it produces a data set with at least one table, that table is
            // returned and the fallback below is skipped.
            using (DbAccess db = new DbAccess())
            {
                var dataSet = db.GetDataSetRows("sp_GetItemAssignedEduOffers", sqlParameters);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }

            // When the first call gives no table, the same procedure runs a second time with the
            // same parameter list, through the private overload.
            return GetAssignedEduOffers(sqlParameters);
        }

        /// <summary>
        /// Returns null when the data set is null or has no tables; the null-conditional makes a
        /// null data set compare as not greater than zero.
        /// </summary>
        private static DataTable GetAssignedEduOffers(List<SqlParameter> sqlParameters)
        {
            using (DbAccess db = new DbAccess())
            {
                var dataSet = db.GetDataSetRows("sp_GetItemAssignedEduOffers", sqlParameters);

                return dataSet?.Tables.Count > 0 ? dataSet.Tables[0] : null;
            }
        }

        /// <summary>
        /// Both language ids go to sp_GetItemAssignedEduCatalogTopicAreas along with the item and
        /// mandator. Only the first result table is returned, and null comes back when there is
        /// none.
        /// </summary>
        public static DataTable GetItemAssignedTopicAreasForEduCatalog(Guid itemId, Guid mandatorId, int languageId, int fallbackLanguageId)
        {
            var parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@itemId", itemId));
            parameters.Add(new SqlParameter("@mandatorId", mandatorId));
            parameters.Add(new SqlParameter("@languageId", languageId));
            parameters.Add(new SqlParameter("@fallbackLanguageId", fallbackLanguageId));

            // The connection is closed in the finally below, so it is released on a return and on
            // an exception alike.
            DbAccess db = new DbAccess();

            try
            {
                DataSet ds = db.GetDataSetRows("sp_GetItemAssignedEduCatalogTopicAreas", parameters);

                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
                }

                return null;
            }
            finally { db.CloseConnection(); }
        }


        /// <summary>
        /// Same procedure and parameter shape as GetAllAssignedModules, except that the current
        /// user's id and admin-content right are sent. The modules returned can therefore depend on
        /// who is asking. Returns null when no table comes back.
        /// </summary>
        public static DataTable GetAssignedModules(Guid itemId, Mandator currentMandator, Core.Interfaces.IAppUser currentUser)
        {
            // to verify the mandator multimandator processing ALWAYS the current mandator id of the item!
            var sqlParameters = new List<SqlParameter>
            {
                new SqlParameter("@item_id", itemId),
                new SqlParameter("@mandator_id", currentMandator.Id),
                new SqlParameter("@multimandator", currentMandator.TrainingsMultiMandator),
                new SqlParameter("@currentUser_id", System.Data.SqlDbType.Int) {Value = currentUser.UserId},
                new SqlParameter("@currentUserIsAuthorizedForAllItems", System.Data.SqlDbType.Bit){Value = currentUser.HasFunction(Function.VIEW_EDUCATION_ADMIN_CONTENT)}                
            };

            using (DbAccess db = new DbAccess())
            {
                var dataSet = db.GetDataSetRows("sp_GetItemModules", sqlParameters);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Sends user id 0 together with the authorized-for-all flag, so the result depends only on
        /// the item and the mandator settings.
        /// </summary>
        public static DataTable GetAllAssignedModules(Guid itemId, Mandator currentMandator)
        {
            // we need to omit any user filtering in this stored procedure => no user and authorized for all items
            // otherwise no editable modules may be found for a another user
            var sqlParameters = new List<SqlParameter>
            {
                new SqlParameter("@item_id", itemId),
                new SqlParameter("@mandator_id", currentMandator.Id),
                new SqlParameter("@multimandator", currentMandator.TrainingsMultiMandator),
                new SqlParameter("@currentUser_id", System.Data.SqlDbType.Int) {Value = 0},
                new SqlParameter("@currentUserIsAuthorizedForAllItems", System.Data.SqlDbType.Bit){Value = true}
            };

            using (DbAccess db = new DbAccess())
            {
                var dataSet = db.GetDataSetRows("sp_GetItemModules", sqlParameters);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Speichert das angegebene Item (neu oder aktualisiert mit Versionsverwaltung)
        /// </summary>
        /// <param name="currentUser_id">
        /// Bei neuen Items MUSS die Benutzer-ID angegeben werden, da diese für die Datenbank-Operation erforderlich ist.
        /// </param>
        /// <param name="item_id">Null bei einem neuen Item</param>
        /// <param name="item">Neues Item das gespeichert werden soll</param>
        /// <returns>Die ID des neuen/geänderten Items</returns>
        public static Guid SaveItem(int? currentUser_id, Guid mandator_id, Guid? item_id, Item item, int? versionToUpdate = null, SqlTransaction transaction = null)
        {
            // Only a new item, meaning one with no item_id, gets a missing RightGlobal filled in.
            // The value is taken from the mandator's default item authorization for the item's
            // type, and it is written back onto the passed Item object.
            if (!item_id.HasValue)
            {
                if (!item.RightGlobal.HasValue)
                {
                    // new item and we need to set a specific global Right, otherwise the item would "lose"/"forget" its Right after first save
                    item.RightGlobal = (int)BOMandator.GetMandator(mandator_id).VeldabexSettings.AdminTool.DefaultValues.ItemAuthorization.GetGlobalValue((ItemType)item.ItemTypeId);
                }
            }

            Guid newId = Guid.Empty;

            // item_id is passed through MakeNullable before its HasValue state decides whether
            // @item_id is sent and whether the concurrency check can apply.
            item_id = item_id.MakeNullable();

            // With a transaction, DbAccess runs on that transaction's connection so the save can
            // join a caller's unit of work; otherwise it opens its own connection.
            DbAccess db = transaction != null ? new DbAccess(transaction.Connection, transaction) : new DbAccess();

            // Titles are cut to 254 characters on the Item object itself before sending. For
            // example, a 300-character title is stored as its first 254 characters, and the
            // caller's object keeps the shortened value.
            if (item.Title != null && item.Title.Length > 254)
            {
                item.Title = item.Title.Substring(0, 254);
            }

            if (item.TitleForLearners != null && item.TitleForLearners.Length > 254)
            {
                item.TitleForLearners = item.TitleForLearners.Substring(0, 254);
            }

            // These nine parameters are always sent with explicit SQL types, even when their
            // values are null.
            List<SqlParameter> list_sqlParams = new List<SqlParameter>
            {
                new SqlParameter("@isAvailableForEduCatalog", SqlDbType.Bit) { Value = item.IsAvailableForEduCatalog },
                new SqlParameter("@isRestrictedByTargetGroup", SqlDbType.Bit) { Value = item.IsRestrictedByTargetGroup },
                new SqlParameter("@costs", SqlDbType.Decimal) { Value = item.Costs },
                new SqlParameter("@cancellationPolicy", SqlDbType.NVarChar) { Value = item.CancellationPolicy },
                new SqlParameter("@requirements", SqlDbType.NVarChar) { Value = item.Requirements },
                new SqlParameter("@contact_id", SqlDbType.UniqueIdentifier) { Value = item.ContactId },
                new SqlParameter("@isPermissionRequired", SqlDbType.Bit) { Value = item.IsPermissionRequired },
                new SqlParameter("@ratingReminderWeeks", SqlDbType.Int) { Value = item.RatingReminderWeeks},
                new SqlParameter("@infoUrl", SqlDbType.NVarChar) { Value = item.InfoUrl }
            };

            // From here on, most values are added only when they are set. Omitted parameters let
            // sp_SaveItem apply its own handling, so an unset value is not sent as null.
            if (item.MaximumParticipants != null)
            {
                list_sqlParams.Add(new SqlParameter("@maximumParticipants", item.MaximumParticipants.Value));
            }
            if (currentUser_id != null)
            {
                list_sqlParams.Add(new SqlParameter("@current_user_id", currentUser_id.Value));
            }
            list_sqlParams.Add(new SqlParameter("@mandator_id", mandator_id));
            if (item_id != null)
            {
                list_sqlParams.Add(new SqlParameter("@item_id", item_id.Value));
            }
            list_sqlParams.Add(new SqlParameter("@itemType_id", item.ItemTypeId));
            list_sqlParams.Add(new SqlParameter("@isExternal", item.IsExternal));
            if (item.LearningTypeId != null)
            {
                list_sqlParams.Add(new SqlParameter("@learningType_id", item.LearningTypeId.Value));
            }
            if (item.LearningContent != null)
            {
                list_sqlParams.Add(new SqlParameter("@learningContent", item.LearningContent));
            }
            list_sqlParams.Add(new SqlParameter("@hasEducationTimePrecondition", item.HasEducationTimePrecondition));
            // A Guid.Empty reminder template counts as not set and is omitted.
            if (item.FirstReminderVariantTemplateId != Guid.Empty)
            {
                list_sqlParams.Add(new SqlParameter("@firstReminderVariantTemplate_id", item.FirstReminderVariantTemplateId));
            }
            if (item.SecondReminderVariantTemplateId != Guid.Empty)
            {
                list_sqlParams.Add(new SqlParameter("@secondReminderVariantTemplate_id", item.SecondReminderVariantTemplateId));
            }
            if (item.ExpirationReminderVariantTemplateId != Guid.Empty)
            {
                list_sqlParams.Add(new SqlParameter("@expirationReminderVariantTemplate_id", item.ExpirationReminderVariantTemplateId));
            }
            // This template id is nullable, so it is skipped both when it is null and when it is
            // Guid.Empty.
            if (item.BeginReminderVariantTemplateId != null && item.BeginReminderVariantTemplateId != Guid.Empty)
            {
                list_sqlParams.Add(new SqlParameter("@beginReminderVariantTemplate_id", item.BeginReminderVariantTemplateId));
            }
            // Unlike the reminder templates, the certificate is always sent; a missing certificate
            // goes as Guid.Empty rather than being omitted.
            if (item.CertificateId != null)
            {
                list_sqlParams.Add(new SqlParameter("@certificate_id", item.CertificateId.Value));
            }
            else
            {
                list_sqlParams.Add(new SqlParameter("@certificate_id", Guid.Empty));
            }
            if (item.Tag != null)
            {
                list_sqlParams.Add(new SqlParameter("@tag", item.Tag));
            }
            list_sqlParams.Add(new SqlParameter("@isAvailableForLearners", item.IsAvailableForLearners));
            list_sqlParams.Add(new SqlParameter("@isVisibleInEducationCard", item.IsVisibleInEducationCard));
            list_sqlParams.Add(new SqlParameter("@title", item.Title));
            if (item.LanguageId != null)
            {
                list_sqlParams.Add(new SqlParameter("@language_id", item.LanguageId.Value));
            }
            if (item.TitleForLearners != null)
            {
                list_sqlParams.Add(new SqlParameter("@titleForLearners", item.TitleForLearners));
            }
            if (item.Description != null)
            {
                list_sqlParams.Add(new SqlParameter("@description", item.Description));
            }
            list_sqlParams.Add(new SqlParameter("@educationTime", item.EducationTime));
            list_sqlParams.Add(new SqlParameter("@canRescore", item.CanRescore));
            list_sqlParams.Add(new SqlParameter("@canRescoreAfterExpiration", item.CanRescoreAfterExpiration));
            if (item.OverrideInitialMonths != null)
            {
                list_sqlParams.Add(new SqlParameter("@overrideInitialMonths", item.OverrideInitialMonths.Value));
            }
            if (item.OverrideSpanMonths != null)
            {
                list_sqlParams.Add(new SqlParameter("@overrideSpanMonths", item.OverrideSpanMonths.Value));
            }
            if (item.OverrideAlertSpanMonths != null)
            {
                list_sqlParams.Add(new SqlParameter("@overrideAlertSpanMonths", item.OverrideAlertSpanMonths.Value));
            }
            if (item.Override2ndAlertSpanWeeks != null)
            {
                list_sqlParams.Add(new SqlParameter("@override2ndAlertSpanWeeks", item.Override2ndAlertSpanWeeks.Value));
            }
            if (item.RequalificationPeriodType != null)
            {
                list_sqlParams.Add(new SqlParameter("@requalificationPeriodType", item.RequalificationPeriodType));
                // The span in months is sent as @newCreditPointsSpanMonths only for the
                // NEW_CREDITS_FOR_ALL_ASSIGNMENTS period type, and only when a span is set. For
                // other period types, RequalificationSpanMonths is not sent.
                if (item.RequalificationPeriodType.Value == (int)EduRecertificationPeriodType.NEW_CREDITS_FOR_ALL_ASSIGNMENTS)
                {
                    if (item.RequalificationSpanMonths != null)
                    {
                        list_sqlParams.Add(new SqlParameter("@newCreditPointsSpanMonths", item.RequalificationSpanMonths.Value));
                    }
                }
            }
            // Supplying versionToUpdate is what enables the concurrent-edit check after the
            // procedure call.
            if (versionToUpdate != null)
            {
                list_sqlParams.Add(new SqlParameter("@versionToUpdate", versionToUpdate.Value));
            }
            if (item.RightGlobal != null)
            {
                // RightGlobal holds an int, and int.GetHashCode returns the value itself, so the
                // right is sent unchanged.
                list_sqlParams.Add(new SqlParameter("@globalRight", item.RightGlobal.Value.GetHashCode()));
            }
            // Owner ids of zero or below count as no owner and are not sent.
            if (item.OwnerId > 0)
            {
                list_sqlParams.Add(new SqlParameter("@owner_id", (int)item.OwnerId));
            }
            // IsReadonly is numeric here and is sent as a bit: only the value 1 becomes true.
            list_sqlParams.Add(new SqlParameter("@isReadonly", item.IsReadonly == 1));
            list_sqlParams.Add(new SqlParameter("@isLinkGenerated", (bool)item.IsLinkGenerated));
            list_sqlParams.Add(new SqlParameter("@isInfoLinkGenerated", (bool)item.IsInfoLinkGenerated));
            list_sqlParams.Add(new SqlParameter("@contentOwner", item.ContentOwner));
            list_sqlParams.Add(new SqlParameter("@image_file_id", item.ImageFileId));
            if (item.TrainerInfo != null)
            {
                list_sqlParams.Add(new SqlParameter("@trainerInfo", item.TrainerInfo));
            }
            list_sqlParams.Add(new SqlParameter("@isRateable", (bool)item.IsRateable));
            list_sqlParams.Add(new SqlParameter("@showRatingFromOthers", (bool)item.ShowRatingFromOthers));
            if (item.DeleteAfterYears != null)
            {
                list_sqlParams.Add(new SqlParameter("@deleteAfterYears", item.DeleteAfterYears.Value));
            }
            // An Unknown certification type is left out rather than sent as its numeric value.
            if (item.CertificationType != CertificationType.Unknown)
            {
                list_sqlParams.Add(new SqlParameter("@certificationType", (int)item.CertificationType));
            }
            if (item.CertYearlyInterval.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@certYearlyInterval", item.CertYearlyInterval));
            }
            if (item.CertYearlyStartYear.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@certYearlyStartYear", item.CertYearlyStartYear));
            }
            if (item.ManagerFirstReminderNotificationVariantId.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@managerFirstReminderNotificationVariant_id", item.ManagerFirstReminderNotificationVariantId.Value));
            }
            if (item.ManagerFirstReminderNotificationRecipients.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@managerFirstReminderNotificationRecipients", (int)item.ManagerFirstReminderNotificationRecipients.Value));
            }
            if (item.ManagerSecondReminderNotificationVariantId.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@managerSecondReminderNotificationVariant_id", item.ManagerSecondReminderNotificationVariantId.Value));
            }
            if (item.ManagerSecondReminderNotificationRecipients.HasValue)
            {
                list_sqlParams.Add(new SqlParameter("@managerSecondReminderNotificationRecipients", (int)item.ManagerSecondReminderNotificationRecipients.Value));
            }
            if (item.Tag2 != null)
            {
                list_sqlParams.Add(new SqlParameter("@tag2", item.Tag2));
            }

            try
            {
                DataSet result = null;

                // The procedure signals a version conflict by returning -1. That is treated as an
                // error only when the item already exists and versionToUpdate was supplied;
                // otherwise a -1 falls through to the id check below.
                if (db.GetDataSetRows(out result, "sp_SaveItem", list_sqlParams) == -1 && item_id != null && versionToUpdate != null)
                {
                    // In the conflict case, the first cell of the first table carries the item's
                    // current main version, which is put into the logged and thrown message.
                    int? currentMainVersion = viwHelper.GetInt(result.Tables[0].Rows[0][0]);

                    var error = $"Concurrent editing of type: '{item.ItemTypeId}', item: '{item.Title}' ({item_id}) using old version: {versionToUpdate}, current main-version is: {currentMainVersion}, current user: {currentUser_id}";

                    log.Error(error);

                    throw new InvalidOperationException(error);
                }

                // On success, the saved item's id is read from the first cell of a result that
                // must consist of exactly one table with at least one row.
                if (result != null && result.Tables.Count == 1 && result.Tables[0].Rows.Count > 0)
                {
                    newId = viwHelper.GetGuid(result.Tables[0].Rows[0][0]);
                }
                // Any other result shape leaves newId as Guid.Empty, which is reported as a failed
                // save.
                if (newId == Guid.Empty)
                {
                    throw new Exception("Problems creating a new Item");
                }

                // everything ok
                return newId;
            }
            finally
            {
                // The connection is closed here even when a transaction was passed in.
                db.CloseConnection();

                // Search results for the id are deleted even when the save throws. In that case
                // newId may still be Guid.Empty.
                BOSearch.DeleteSearchResultsPhysical(newId);
            }
        }

        /// <summary>
        /// Sends the target-group and org-unit lists for the item to
        /// sp_SaveAvailabilityForEduCatalog, passing both through DbUtil.Param. The procedure's
        /// return value is not checked.
        /// </summary>
        public static void SaveAvailabilityForEduCatalog(Guid? item_id, List<int> availableTargetGroups, List<Guid> availableOrgUnits)
        {
            List<SqlParameter> list_sqlParams = new List<SqlParameter>(2);

            // item_id.Value throws InvalidOperationException when item_id is null, before any
            // database work starts.
            list_sqlParams.Add(new SqlParameter("item_id", item_id.Value));
            list_sqlParams.Add(DbUtil.Param("@availableTargetGroup_ids", availableTargetGroups));
            list_sqlParams.Add(DbUtil.Param("@availableOrgUnits_ids", availableOrgUnits));

            using (DbAccess db = new DbAccess())
            {
                db.Execute("sp_SaveAvailabilityForEduCatalog", list_sqlParams);
            }
        }

        /// <summary>
        /// Maps each targetGroup_id returned by sp_GetAvailabilityForEduCatalog to its
        /// targetGroupName. An empty dictionary is returned when there are no rows or no table.
        /// </summary>
        public static Dictionary<int, string> GetAvailabilityTargetGroupsForEduCatalog(Guid? item_id)
        {
            Dictionary<int, string> targetGroups = new Dictionary<int, string>();

            List<SqlParameter> list_sqlParams = new List<SqlParameter>(1);

            list_sqlParams.Add(new SqlParameter("@item_id", item_id.Value));

            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetAvailabilityForEduCatalog", list_sqlParams);

                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Dictionary.Add throws ArgumentException if the procedure returns the
                        // same targetGroup_id twice. Calling .Value throws if GetInt yields null
                        // for a row.
                        targetGroups.Add(viwHelper.GetInt(dr["targetGroup_id"]).Value, dr["targetGroupName"].ToString());
                    }
                }
            }

            return targetGroups;
        }

        /// <summary>
        /// Uses Dapper to map the procedure's first column straight to Guid values, with the shared
        /// command timeout. The connection is disposed when the list has been built.
        /// </summary>
        public static List<Guid> GetAvailabilityOrgUnitsForEduCatalog(Guid? item_id)
        {
            using (var conn = Database.CreateConnection())
            {
                return conn.Query<Guid>("sp_GetAvailabilityForOrgUnitsEduCatalog", new { item_id = item_id }, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
            }
        }

        /// <summary>
        /// Stores the item's excluded rating categories via sp_SaveExcludedRatingCategories; a null
        /// item_id throws at .Value.
        /// </summary>
        public static void SaveExcludedRatingCategories(Guid? item_id, List<Guid> excludedRatingCategories)
        {
            List<SqlParameter> list_sqlParams = new List<SqlParameter>(2);

            list_sqlParams.Add(new SqlParameter("item_id", item_id.Value));
            list_sqlParams.Add(DbUtil.Param("@excludedRatingCategories_ids", excludedRatingCategories));

            using (DbAccess db = new DbAccess())
            {
                db.Execute("sp_SaveExcludedRatingCategories", list_sqlParams);
            }
        }

        /// <summary>
        /// Collects ratingCategory_id from every row of the first result table, in the order the
        /// procedure returns them. The languageId is sent even when it is null.
        /// </summary>
        public static List<Guid> GetExcludedRatingCategories(Guid? item_id, int? languageId)
        {
            List<Guid> excludedRatingCategories = new List<Guid>();

            var list_sqlParams = new List<SqlParameter>(1);

            list_sqlParams.Add(new SqlParameter("@item_id", item_id.Value));
            list_sqlParams.Add(new SqlParameter("@languageId", languageId));

            using (DbAccess db = new DbAccess())
            {
                DataSet ds = db.GetDataSetRows("sp_GetExcludedRatingCategories", list_sqlParams);

                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        // Each id is read through GetGuid, so the list has one entry per row,
                        // duplicates included.
                        excludedRatingCategories.Add(viwHelper.GetGuid(dr["ratingCategory_id"]));
                    }
                }
            }

            return excludedRatingCategories;
        }

        /// <summary>
        /// Returns true only when Execute reports 0 for
        /// sp_ApplyRecertificationExcludedTargetGroups; any other result gives false.
        /// </summary>
        public static bool ApplyRecertificationExcludedTargetGroups(Guid item_id, List<int> exludedTargetGroups)
        {
            var list_sqlParams = new List<SqlParameter>();

            list_sqlParams.Add(new SqlParameter("@item_id", item_id));
            list_sqlParams.Add(DbUtil.Param("@excludedTargetGroups", exludedTargetGroups));

            using (DbAccess db = new DbAccess())
            {
                if (db.Execute("sp_ApplyRecertificationExcludedTargetGroups", list_sqlParams) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Mirrors ApplyRecertificationExcludedTargetGroups with the same parameters, but ignores
        /// the procedure's result and reports nothing back.
        /// </summary>
        public static void RemoveRecertificationExcludedTargetGroups(Guid item_id, List<int> exludedTargetGroups)
        {
            var list_sqlParams = new List<SqlParameter>();

            list_sqlParams.Add(new SqlParameter("@item_id", item_id));
            list_sqlParams.Add(DbUtil.Param("@excludedTargetGroups", exludedTargetGroups));

            using (DbAccess db = new DbAccess())
            {
                db.Execute("sp_RemoveRecertificationExcludedTargetGroups", list_sqlParams);
            }
        }
    }
}
