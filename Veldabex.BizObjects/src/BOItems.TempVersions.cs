/*
 * Reads and writes item data through stored procedures and one scalar SQL function.
 * CreateTempVersion maps an Item's properties onto SqlParameters for sp_CreateItemTempVersion and
 * writes the version the procedure returns back onto the same Item. The read helpers return item
 * info rows, the title, the mandator id, a notification flag, certification data, the training
 * agenda, booking-request org units and org unit permission trees. GetStatusMessage turns a
 * numeric status and an item type into a localized text through a lookup delegate. Some methods go
 * through the DbAccess wrapper with SqlParameter lists, and the others use Dapper on connections
 * from Database, with Database.CommandTimeout.
 */
#region using directives

using Dapper;
using Microsoft.Graph;
using log4net;
using Veldabex.BizObjects.DataAccess;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;

#endregion

#pragma warning disable CS1998  //  async-Methode ohne "await"-Operator nach "async" wurde geändert.

namespace Veldabex.BizObjects
{
    public sealed partial class BOItems : IItemData
    {
        /// <summary>
		/// CreateTempVersion
		/// </summary>
		/// <param name="item">item</param>
        /// <param name="currentUserId"></param>
        /// <returns>Item</returns>
        public Result<Item> CreateTempVersion(Item item, int currentUserId)
        {
            // The procedure name is used both for the call and in the log and failure messages, so
            // renaming it here changes both.
            string SpName = "sp_CreateItemTempVersion";

            var p_id = new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = item.Id };
            // InputOutput sends item.Version in and lets the procedure write a new value into the
            // same parameter, which is read back after the call.
            var p_version = new SqlParameter("version", SqlDbType.Int) { Value = item.Version, Direction = ParameterDirection.InputOutput };
            var p_mandator = new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = item.MandatorId };
            var p_learningContent = new SqlParameter("learningContent", SqlDbType.NVarChar) { Value = item.LearningContent };
            var p_tag = new SqlParameter("tag", SqlDbType.NVarChar) { Value = item.Tag };
            var p_tag2 = new SqlParameter("tag2", SqlDbType.NVarChar) { Value = item.Tag2 };
            var p_title = new SqlParameter("title", SqlDbType.NVarChar) { Value = item.Title };
            var p_titleForLearners = new SqlParameter("titleForLearners", SqlDbType.NVarChar) { Value = item.TitleForLearners };
            var p_description = new SqlParameter("description", SqlDbType.NVarChar) { Value = item.Description };
            var p_itemType = new SqlParameter("itemType_id", SqlDbType.Int) { Value = item.ItemTypeId };
            var p_isExternal = new SqlParameter("isExternal", SqlDbType.Int) { Value = item.IsExternal };
            var p_isVisibleInEducationCard = new SqlParameter("isVisibleInEducationCard", SqlDbType.Int) { Value = item.IsVisibleInEducationCard };
            var p_isVisibleForLearners = new SqlParameter("isAvailableForLearners", SqlDbType.Int) { Value = item.IsAvailableForLearners };
            var p_language = new SqlParameter("language_id", SqlDbType.Int) { Value = item.LanguageId };
            var p_educationTime = new SqlParameter("educationTime", SqlDbType.Int) { Value = item.EducationTime };
            var p_canRescore = new SqlParameter("canRescore", SqlDbType.Int) { Value = item.CanRescore };
            var p_canRescoreAfterExpiration = new SqlParameter("canRescoreAfterExpiration", SqlDbType.Int) { Value = item.CanRescoreAfterExpiration };
            var p_rightGlobal = new SqlParameter("globalRight", SqlDbType.Int) { Value = item.RightGlobal };
            var p_isReadonly = new SqlParameter("isReadonly", SqlDbType.Int) { Value = item.IsReadonly };
            var p_isLinkGenerated = new SqlParameter("isLinkGenerated", SqlDbType.Int) { Value = item.IsLinkGenerated };
            var p_isInfoLinkGenerated = new SqlParameter("isInfoLinkGenerated", SqlDbType.Int) { Value = item.IsInfoLinkGenerated };
            var p_imageFileId = new SqlParameter("image_file_id", SqlDbType.UniqueIdentifier) { Value = item.ImageFileId };
            var p_currentUserId = new SqlParameter("current_user_id", SqlDbType.Int) { Value = currentUserId };
            var p_isRateable = new SqlParameter("isRateable", SqlDbType.TinyInt) { Value = item.IsRateable };
            var p_showRatingFromOthers = new SqlParameter("showRatingFromOthers", SqlDbType.TinyInt) { Value = item.ShowRatingFromOthers };
            // From here on, parameter names carry the @ prefix, while the earlier ones do not;
            // each name must still match the procedure's parameter name.
            var p_IsAvailableForEduCatalog = new SqlParameter("@isAvailableForEduCatalog", SqlDbType.Bit) { Value = item.IsAvailableForEduCatalog };
            var p_IsRestrictedByTargetGroup = new SqlParameter("@isRestrictedByTargetGroup", SqlDbType.Bit) { Value = item.IsRestrictedByTargetGroup };
            var p_Costs = new SqlParameter("@costs", SqlDbType.Decimal) { Value = item.Costs };
            var p_CancellationPolicy = new SqlParameter("@cancellationPolicy", SqlDbType.NVarChar) { Value = item.CancellationPolicy };
            var p_Requirements = new SqlParameter("@requirements", SqlDbType.NVarChar) { Value = item.Requirements };
            var p_ContactId = new SqlParameter("@contact_id", SqlDbType.UniqueIdentifier) { Value = item.ContactId };
            var p_IsPermissionRequired = new SqlParameter("@isPermissionRequired", SqlDbType.Bit) { Value = item.IsPermissionRequired };
            var p_MaximumParticipants = new SqlParameter("@maximumParticipants", SqlDbType.Int) { Value = item.MaximumParticipants };
            // A null RatingReminderWeeks is sent as 0, not as a database null. A missing value and
            // an explicit 0 therefore look the same to the procedure.
            var p_RatingReminderWeeks = new SqlParameter("@ratingReminderWeeks", SqlDbType.Int) { Value = item.RatingReminderWeeks ?? 0 };
            var p_firstReminderVariantTemplateId = new SqlParameter("@firstReminderVariantTemplate_id", SqlDbType.UniqueIdentifier) { Value = item.FirstReminderVariantTemplateId };
            var p_managerFirstReminderNotificationVariantId = new SqlParameter("@managerFirstReminderNotificationVariant_id", SqlDbType.UniqueIdentifier) { Value = item.ManagerFirstReminderNotificationVariantId };
            var p_managerFirstReminderNotificationRecipients = new SqlParameter("@managerFirstReminderNotificationRecipients", SqlDbType.Int) { Value = item.ManagerFirstReminderNotificationRecipients };
            var p_secondReminderVariantTemplateId = new SqlParameter("@secondReminderVariantTemplate_id", SqlDbType.UniqueIdentifier) { Value = item.SecondReminderVariantTemplateId };
            var p_managerSecondReminderNotificationVariantId = new SqlParameter("@managerSecondReminderNotificationVariant_id", SqlDbType.UniqueIdentifier) { Value = item.ManagerSecondReminderNotificationVariantId };
            var p_managerSecondReminderNotificationRecipients = new SqlParameter("@managerSecondReminderNotificationRecipients", SqlDbType.Int) { Value = item.ManagerSecondReminderNotificationRecipients };
            var p_expirationReminderVariantTemplateId = new SqlParameter("@expirationReminderVariantTemplate_id", SqlDbType.UniqueIdentifier) { Value = item.ExpirationReminderVariantTemplateId };
            var p_BeginReminderVariantTemplateId = new SqlParameter("@beginReminderVariantTemplate_id", SqlDbType.UniqueIdentifier) { Value = item.BeginReminderVariantTemplateId };
            var ContentOwner = new SqlParameter("@contentOwner", SqlDbType.NVarChar) { Value = item.ContentOwner };
            // Only InfoUrl gets an explicit size (2048). The other NVarChar parameters have no
            // size set here.
            var p_InfoUrl = new SqlParameter("@infoUrl", SqlDbType.NVarChar, 2048) { Value = item.InfoUrl };

            // The always-sent parameters, with p_version last; conditional parameters below are
            // appended after it only when their source values are present.
            var parameters = new List<SqlParameter> {
                p_id,
                p_mandator,
                p_learningContent,
                p_tag,
                p_tag2,
                p_title,
                p_titleForLearners,
                p_description,
                p_itemType,
                p_isExternal,
                p_isVisibleInEducationCard,
                p_isVisibleForLearners,
                p_language,
                p_educationTime,
                p_canRescore,
                p_canRescoreAfterExpiration,
                p_rightGlobal,
                p_isReadonly,
                p_isLinkGenerated,
                p_isInfoLinkGenerated,
                p_imageFileId,
                p_currentUserId,   
                p_isRateable,
                p_showRatingFromOthers,
                p_IsAvailableForEduCatalog,
                p_IsRestrictedByTargetGroup,
                p_Costs,
                p_CancellationPolicy,
                p_Requirements,
                p_ContactId,
                p_IsPermissionRequired,
                p_MaximumParticipants,
                p_RatingReminderWeeks,
                p_firstReminderVariantTemplateId,
                p_managerFirstReminderNotificationVariantId,
                p_managerFirstReminderNotificationRecipients,
                p_secondReminderVariantTemplateId,
                p_managerSecondReminderNotificationVariantId,
                p_managerSecondReminderNotificationRecipients,
                p_expirationReminderVariantTemplateId,
                p_BeginReminderVariantTemplateId,
                ContentOwner,
                p_InfoUrl,
                p_version
            };

            // The certificate parameter is always added, unlike the optional ones that follow. A
            // null CertificateId is sent as Guid.Empty instead of being omitted.
            if (item.CertificateId != null)
            {
                var p_certificate = new SqlParameter("@certificate_id", SqlDbType.UniqueIdentifier) { Value = item.CertificateId.Value };
                parameters.Add(p_certificate);
            }
            else
            {
                var p_certificate = new SqlParameter("@certificate_id", SqlDbType.UniqueIdentifier) { Value = Guid.Empty };
                parameters.Add(p_certificate);
            }

            // Each block from here on adds its parameter only when the nullable property has a
            // value. A null property means the parameter is not sent at all, so whatever the
            // procedure does with an unsupplied parameter applies.
            if (item.LearningTypeId != null)
            {
                var p_learningType = new SqlParameter("learningType_id", SqlDbType.Int) { Value = item.LearningTypeId.Value };
                parameters.Add(p_learningType);
            }
            if (item.OverrideInitialMonths != null)
            {
                var p_OverrideInitialMonths = new SqlParameter("overrideInitialMonths", SqlDbType.Int) { Value = item.OverrideInitialMonths.Value };
                parameters.Add(p_OverrideInitialMonths);
            }
            if (item.OverrideSpanMonths != null)
            {
                var p_OverrideSpanMonths = new SqlParameter("overrideSpanMonths", SqlDbType.Int) { Value = item.OverrideSpanMonths.Value };
                parameters.Add(p_OverrideSpanMonths);
            }
            if (item.OverrideAlertSpanMonths != null)
            {
                var p_OverrideAlertSpanMonths = new SqlParameter("overrideAlertSpanMonths", SqlDbType.Int) { Value = item.OverrideAlertSpanMonths.Value };
                parameters.Add(p_OverrideAlertSpanMonths);
            }
            if (item.Override2ndAlertSpanWeeks != null)
            {
                // Sent as TinyInt, so the value must lie in 0..255 for the call to succeed.
                var p_Override2ndAlertSpanWeeks = new SqlParameter("override2ndAlertSpanWeeks", SqlDbType.TinyInt) { Value = item.Override2ndAlertSpanWeeks.Value };
                parameters.Add(p_Override2ndAlertSpanWeeks);
            }
            if (item.RequalificationPeriodType != null)
            {
                var p_RequalificationPeriodType = new SqlParameter("requalificationPeriodType", SqlDbType.Int) { Value = item.RequalificationPeriodType.Value };
                parameters.Add(p_RequalificationPeriodType);
            }
            if (item.RequalificationSpanMonths != null)
            {
                // RequalificationSpanMonths is sent under the name newCreditPointsSpanMonths; keep
                // this name in step with the procedure.
                var p_RequalificationSpanMonths = new SqlParameter("newCreditPointsSpanMonths", SqlDbType.Int) { Value = item.RequalificationSpanMonths.Value };
                parameters.Add(p_RequalificationSpanMonths);
            }
            // CertificationType is sent as its integer value. CertificationType.Unknown is treated
            // like a null and leaves the parameter out.
            if (item.CertificationType != CertificationType.Unknown)
            {
                parameters.Add(new SqlParameter("@certificationType", SqlDbType.Int) { Value = (int)item.CertificationType });
            }
            if (item.CertYearlyInterval != null)
            {
                // The nullable value is passed as is; the null check above ensures a value is
                // present. TinyInt limits it to 0..255.
                parameters.Add(new SqlParameter("@certYearlyInterval", SqlDbType.TinyInt) { Value = item.CertYearlyInterval });
            }
            if (item.CertYearlyStartYear != null)
            {
                // SmallInt limits the start year to -32768..32767.
                parameters.Add(new SqlParameter("@certYearlyStartYear", SqlDbType.SmallInt) { Value = item.CertYearlyStartYear });
            }            
            // The owner is sent only for positive ids; 0 and negative values leave the parameter
            // out.
            if (item.OwnerId > 0)
            {
                parameters.Add(new SqlParameter("owner_id", SqlDbType.Int) { Value = item.OwnerId });
            }
            // Only null is skipped here, so an empty TrainerInfo string is still sent.
            if (item.TrainerInfo != null)
            {
                parameters.Add(new SqlParameter("trainerInfo", SqlDbType.NVarChar) { Value = item.TrainerInfo });
            }
            if (item.DeleteAfterYears != null)
            {
                parameters.Add(new SqlParameter("@deleteAfterYears", SqlDbType.Int) { Value = item.DeleteAfterYears.Value });
            }

            // The using block disposes DbAccess whether the call succeeds, fails or returns early.
            using (DbAccess db = new DbAccess())
            {
                int retCode;

                try
                {
                    // Whatever db.Execute returns is kept as the return code checked below.
                    retCode = db.Execute(SpName, parameters);
                }
                catch (System.Data.SqlClient.SqlException e)
                {
                    // Only SqlException is caught. The full exception goes to the log, while the
                    // caller gets a generic message, and any other exception type propagates.
                    BOItems.log.Error($"Exception executing {SpName} {e}");

                    return Result.Fail<Item>($"SqlException occurred calling {SpName}, check the log for details.");
                }

                // Any return code other than 0 is a failure. On every failure path item.Version is
                // left unchanged.
                if (retCode != 0)
                {
                    return Result.Fail<Item>($"Call to {SpName} failed with return value {retCode}");
                }
            }

            // The output value is read only after the command has run. A DBNull output keeps the
            // incoming version, and otherwise the text form is parsed. For example, an output of 4
            // sets item.Version to 4, and the same Item instance, now changed, is returned.
            if (p_version.Value != DBNull.Value)
            {
                item.Version = int.Parse(p_version.Value.ToString());
            }
            return Result.Ok(item);
        }

        /// <summary>
        /// RemoveTempVersion
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="version">version</param>
        public bool RemoveTempVersion(Guid id, int version)
        {
            // Passes the table name and key column to the generic helper and reduces its result to
            // the Success flag, so any failure message is dropped.
            return DbVersionData.DeleteTempVersion(id, version, "tblItems", "id").Success;
        }

        public Result ResetItemRequalification(Guid itemId)
        {
            const string spName = "sp_ResetItemRequalification";
            // This anonymous object is used only to serialize the parameters into the error
            // message; the call below builds its own identical one.
            var parameters = new { itemId };

            using (IDbConnection db = new SqlConnection(Database.SqlConnString))
            {
                // Open runs outside the try, so a connection failure propagates as an exception
                // instead of becoming a failed Result.
                db.Open();

                try
                {
                    // Dapper runs the name as a stored procedure with no transaction and the
                    // shared command timeout.
                    db.Execute(spName, new { itemId }, null, Database.CommandTimeout, CommandType.StoredProcedure);
                }
                catch (Exception e)
                {
                    // Any exception from the call is turned into a failed Result. The message
                    // carries the parameters as JSON, in the form {"itemId":"..."}, and the
                    // exception itself goes only to the log.
                    string msg = $"Failed call to '{spName}' with params {JsonConvert.SerializeObject(parameters)}";

                    log.Error(msg, e);

                    return Result.Fail(msg);
                }
            }

            return Result.Ok();
        }

        /// <summary>
        /// GetStatusMessage
        /// </summary>
        /// <param name="status">status</param>
        /// <param name="itemType">itemType</param>
        /// <param name="appUser">appUser</param>
        public static string GetStatusMessage(int status, ItemType itemType, AppUser appUser)
        {
            // Passes the user's ResourceString method as the lookup delegate to the overload
            // below.
            return GetStatusMessage(status, itemType, appUser.ResourceString);
        }

        /// <summary>
        /// Returns an empty string whenever a type or status has no mapping. Status 2 stands for
        /// the finished state in every mapped type; the lookup is called only with the key of the
        /// chosen branch.
        /// </summary>
        public static string GetStatusMessage(int status, ItemType ItemType, Func<string, string> resourceLookup)
        {
            string back = "";

            switch (ItemType)
            {
                case ItemType.Html:
                    // Html maps only statuses 0, 2 and 3, so status 1 for an Html item gives an
                    // empty string.
                    switch (status)
                    {
                        case 0:
                            back = resourceLookup("AdminTool.State.NotAttempted");
                            break;

                        case 2:
                            back = resourceLookup("AdminTool.State.Correct");
                            break;

                        case 3:
                            back = resourceLookup("AdminTool.State.Wrong");
                            break;
                    }
                    break;

                case ItemType.MultimediaObject:
                    switch (status)
                    {
                        case 0:
                            back = resourceLookup("AdminTool.State.NotAttempted");
                            break;

                        case 2:
                            back = resourceLookup("AdminTool.State.Completed");
                            break;

                        // Any status other than 0 or 2, including negative ones, shows as
                        // incomplete for multimedia objects.
                        default:
                            back = resourceLookup("AdminTool.State.Incomplete");
                            break;
                    }
                    break;

                case ItemType.Training:
                    // Trainings get a text only for status 2; every other status gives an empty
                    // string.
                    if (status == 2)
                        back = resourceLookup("AdminTool.Inhalt.Trainings.Status.S90_PARTICIPATED");
                    break;

                case ItemType.Task:
                    // Task is two-way: status 2 versus any other value.
                    back = status == 2 ? resourceLookup("AdminTool.State.Called") : resourceLookup("AdminTool.State.NotCalled");
                    break;

                case ItemType.SCORM:
                    // SCORM has three outcomes: 2 maps to successful, 0 to not attempted, and
                    // everything else to incomplete.
                    if (status == 2)
                    {
                        back = resourceLookup("AdminTool.State.Successful");
                    }
                    else if (status == 0)
                    {
                        back = resourceLookup("AdminTool.State.NotAttempted");
                    }
                    else
                    {
                        back = resourceLookup("AdminTool.State.Incomplete");
                    }
                    break;

                case ItemType.Poll:
                    if (status == 2)
                        back = resourceLookup("AdminTool.Inhalt.Polls.Status.S80_FINISHED");
                    break;

                case ItemType.DynamicTest:
                    // Unlike SCORM, a DynamicTest with status 0 also shows as incomplete, because
                    // only 2 is checked.
                    back = status == 2 ? resourceLookup("AdminTool.State.Successful") : resourceLookup("AdminTool.State.Incomplete");
                    break;

                // These types, and any type not listed, get no status text and return the empty
                // initial value.
                case ItemType.Unknown:
                case ItemType.TrainingInstance:
                case ItemType.Event:
                case ItemType.MtMediaReference:
                case ItemType.PlainHtml:
                case ItemType.Link:
                case ItemType.File:
                case ItemType.TrainingInstanceEvent:
                default:
                    break;
            }
            return back;
        }

        /// <summary>
        /// ItemInfos - liest die wichtigsten Daten eines Items aus
        /// verwendet wird der "sp_GetItemInfo"-Aufruf
        /// </summary>
        /// <param name="id">id des Objektes</param>
        /// <param name="userId">optional userId - fehlt dieser, dann wird der aktuelle Benutzer genommen</param>
        /// <param name="module_id">optionale module_id, aktuell wird fuer die Ergebnisse "PassedLimit, MinScore" benoetigt - default NULL</param>
        /// <param name="eduOffer_id">optionale eduOffer_id, aktuell wird fuer die Ergebnisse "OE_AllowRescore, OE_MaxRescores, OE_UserRescores, OE_AllowRescoreAfterExpiration" benoetigt - default NULL</param>
        /// <param name="version">optionale version, falls nicht angegeben wird die aktuelle genommen - default NULL</param>
        /// returns the result as a DataRow (property title)- NULL when there is no row returned.
        public DataRow ItemInfos(Guid id, int? userId, Guid? module_id, Guid? eduOffer_id, int? version)
        {
            // Only the item id is always sent. Each optional argument is added only when it is
            // non-null, so a null leaves the procedure's own handling in effect, such as using the
            // current user or the current version.
            var p_id = new SqlParameter("@item_id", id);
            var parameters = new List<SqlParameter> { p_id };
            if (userId != null)
                parameters.Add(new SqlParameter("@user_id", (int)userId));
            if (module_id != null)
                parameters.Add(new SqlParameter("@module_id", (Guid)module_id));
            if (eduOffer_id != null)
                parameters.Add(new SqlParameter("@eduOffer_id", (Guid)eduOffer_id));
            if (version != null)
                parameters.Add(new SqlParameter("@version", (int)version));

            // The connection is closed in the finally block, so it is released even when the query
            // throws.
            DbAccess db = new DbAccess();
            try
            {
                var resultsDataSet = db.GetDataSetRows("sp_GetItemInfo", parameters);
                // Reads only the first table and its first row and ignores any further rows; an
                // empty first table gives null.
                return resultsDataSet.Tables[0].Rows.Count > 0 ? resultsDataSet.Tables[0].Rows[0] : null;
            }
            finally
            {
                db.CloseConnection();
            }
        }

        public static string GetItemTitle(Guid item_id, int? version = null)
        {
            // Both values are always sent; a null version goes to the procedure as a database null
            // rather than being left out.
            var parameters = new DynamicParameters();
            parameters.AddDynamicParams(new
            {
                item_id,
                version
            });

            using (IDbConnection conn = new SqlConnection(Database.SqlConnString))
            {
                conn.Open();

                // FirstOrDefault on string yields null when the procedure returns no row.
                return conn.Query<string>("sp_GetItemTitle", parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).FirstOrDefault();
            }

        }

        public static Guid? GetItemMandatorId(Guid item_id, int? version = null)
        {
            var parameters = new DynamicParameters();
            parameters.AddDynamicParams(new
            {
                item_id,
                version
            });

            using (IDbConnection conn = new SqlConnection(Database.SqlConnString))
            {
                conn.Open();

                // The query is typed as Guid, so with no row FirstOrDefault yields default(Guid),
                // which converts to a non-null Guid? result.
                return conn.Query<Guid>("sp_GetItemMandator", parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).FirstOrDefault();
            }
        }

        public static bool IsItemNotified(Guid item_id, params UserNotificationType[] notificationTypes)
        {
            using (IDbConnection conn = new SqlConnection(Database.SqlConnString))
            {
                conn.Open();

                // Calls a scalar SQL function through a text command. With no row, FirstOrDefault
                // gives false.
                return conn.Query<bool>(
                    "SELECT dbo.fn_IsItemNotified(@item_id, @notificationTypes)",
                    new 
                    { 
                        item_id, 
                        notificationTypes = DbUtil.ConvertToDataTable(notificationTypes.Cast<int>(), "value").AsTableValuedParameter("dbo.typeIntList")
                    },
                    commandTimeout: Database.CommandTimeout,
                    commandType: CommandType.Text
                ).FirstOrDefault();
            }
        }
    

        /// <summary>
        /// ItemInfos - liest die wichtigsten CERTIFICATION Daten eines Items aus
        /// verwendet wird der "sp_GetItemInfoCertification"-Aufruf
        /// </summary>
        /// <param name="id">id des Objektes</param>
        /// <param name="version">optionale version, falls nicht angegeben wird die aktuelle genommen - default NULL</param>
        public static DataRow ItemInfoCertification(Guid id, int? version, int userId)
        {
            // The item id and the user id are always sent; the version is added only when given,
            // as in ItemInfos.
            var p_id = new SqlParameter("@item_id", id);
            var parameters = new List<SqlParameter> { p_id };
            parameters.Add(new SqlParameter("@user_id", userId));
            if (version != null)
                parameters.Add(new SqlParameter("@version", (int)version));

            DbAccess db = new DbAccess();
            try
            {
                // Returns the first row of the first table, or null when that table is empty; the
                // connection is closed in the finally block.
                var resultsDataSet = db.GetDataSetRows("sp_GetItemInfoCertification", parameters);
                return resultsDataSet.Tables[0].Rows.Count > 0 ? resultsDataSet.Tables[0].Rows[0] : null;
            }
            finally
            {
                db.CloseConnection();
            }
        }


        /// <summary>
        /// Get agenda for training by item_id
        /// </summary>
        /// <param name="item_id"></param>
        /// <returns></returns>
        public static DataTable GetTrainingAgendaEntriesInfo(Guid item_id)
        {
            DbAccess db = new DbAccess();
            var parameters = new List<SqlParameter> {
                new SqlParameter("@item_id", item_id),
            };

            try
            {
                // Takes the first table of the result. Null is returned only when that table
                // itself is null, so an empty agenda comes back as an empty DataTable.
                var dataTable = db.GetDataSetRows("sp_GetTrainingAgendaEntriesInfo", parameters).Tables[0];
                if (dataTable != null)
                {
                    return dataTable;
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Get org units of the users who requested a booking for this item
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="userIds"></param>
        /// <returns></returns>
        public static DataTable GetItemBookingRequestOrgUnits(Guid itemId, List<int> userIds)
        {
            DbAccess db = new DbAccess();
            var parameters = new List<SqlParameter> {
                new SqlParameter("@item_id", itemId),
                DbUtil.Param("@user_ids", userIds)
            };

            try
            {
                // Same pattern as the agenda query: the first table comes back even when empty,
                // and the connection is closed in the finally block.
                var dataTable = db.GetDataSetRows("sp_GetItemBookingRequestOrgUnits", parameters).Tables[0];
                if (dataTable != null)
                {
                    return dataTable;
                }
            }
            finally
            {
                db.CloseConnection();
            }
            return null;
        }

        public static List<OrgUnitPermissionNode> GetItemOrgUnitsAndPermissionsTree(Dictionary<Guid, Right> orgUnitsPermissions, Guid mandatorId)
        {
            var orgUnitList = new List<OrgUnitPermissionNode>();

            // The dictionary's keys, which are org unit ids, become a one-column dbo.typeGuidList
            // table. Dapper takes the parameter names from the anonymous object's property names,
            // so the procedure must declare p_userIdTvp and mandatorId.
            var p_userIdTvp = DbUtil.ConvertToDataTable(orgUnitsPermissions.Keys, "value").AsTableValuedParameter("dbo.typeGuidList");
            var parameters = new DynamicParameters(new { p_userIdTvp, mandatorId });

            using (var conn = Database.CreateConnection())
            {
                conn.Open();

                // ToList buffers all rows before the loop builds the permission nodes.
                foreach (var orgUnit in conn.Query<OrgUnitNode>("sp_GetOrgUnitsInfo", parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList())
                {
                    var permissionNode = new OrgUnitPermissionNode
                    {
                        Id = orgUnit.Id,
                        ParentId = orgUnit.ParentId,
                        Title = orgUnit.Title,
                        NodeType = orgUnit.NodeType,
                        IsAssigned = orgUnit.IsAssigned,
                        OrganisationUnitPermission = (orgUnit.IsAssigned ? orgUnitsPermissions[orgUnit.Id] : (Right?)null)
                    };

                    orgUnitList.Add(permissionNode);
                }
                // Nodes keep the order the procedure returns, with ParentId linking each node to
                // its parent.
                return orgUnitList;
        
            }
        
        }

        public static List<OrgUnitPermissionNode> GetDefaultItemOrgUnitsAndPermissionsTree(int ownerId, int defaultOUPermission)
        {
            // The owner id and default permission are passed as plain parameters. No dictionary of
            // existing permissions is used here, unlike GetItemOrgUnitsAndPermissionsTree.
            var parameters = new DynamicParameters(new { ownerId, defaultOUPermission });

            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // Dapper maps the result columns straight onto OrgUnitPermissionNode by name, so
                // column names must match its property names.
                return conn.Query<OrgUnitPermissionNode>("sp_GetDefaultItemOrgUnitsAndPermissionsTree", parameters, commandTimeout: Database.CommandTimeout, commandType: CommandType.StoredProcedure).ToList();
            }
        }
    }
}
