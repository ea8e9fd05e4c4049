/*
 * Reads and writes items marked as external (Save sets IsExternal = 1), together with their
 * per-user records and certificates, through SQL Server stored procedures. Most static methods
 * build a list of SqlParameter objects, run one procedure through a new DbAccess, and close it in
 * a finally block or a using block. Save runs in a fixed order: it first stores the shared base
 * item through BOItems.SaveItem, then writes the external-only fields under the id that call
 * returns, then logs the action for the saving user. The paged selects pass a record total in and
 * out through an InputOutput parameter and write it back to the caller's ref argument.
 * GetExternalItem uses Dapper directly, and CreateTempVersion reports failure as a Result instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using Dapper;
using Veldabex.BizObjects.Exceptions;
using Veldabex.Core;
using Veldabex.Core.Constants.Database;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// Only GetExternalItem, CreateTempVersion and RemoveTempVersion are instance methods, so they
    /// are the only members reached through an object of this class; every other member is static
    /// and needs no instance.
    /// </summary>
    public class BOExternalItems : DataAccess.IExternalItemData
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(BOExternalItems));

        /// <summary>
        /// Holds the external-only fields that the static Save takes by ref. Save also writes the
        /// id of the stored base item back into ID, so the caller can see which row was created or
        /// updated.
        /// </summary>
        public class BOExternalItem
        {
            private Guid? _id;
            public BOExternalItem()
            {
                IsReadOnly = false;
            }

            public bool IsReadOnly { get; set; }

            /// <summary>
            /// Assigning null is ignored, so once an id is set it cannot be cleared through this
            /// property. A non-null value is rebuilt from its string form, which gives a Guid equal
            /// to the one assigned.
            /// </summary>
            public Guid? ID
            {
                get { return _id; }
                set
                {
                    if (value != null) {
                        _id = new Guid(value.Value.ToString());
                    }
                }
            }
            public DateTime? StartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string LearningTarget { get; set; }
            public string Organizer { get; set; }
            public string CourseUnits { get; set; }
            public string Location { get; set; }
        }

        public enum Field
        {
            unknown = -1,
            title = 0,
            titleForLearnersAdmin = 2,
            createdBy = 4,
            itemType = 6,
            startDate = 8,
            endDate = 10,
            global = 12,
            lastModified = 14,
        }

        public enum AssignFields
        {
            unknown = -1,
            lastname = 0,
            firstname = 2,
            logon = 4,
            division = 6,
            statusDate = 8,
            statusCode = 10,
            office = 12,
            startDate = 14,
            endDate = 16,
        }

        /// <summary>
        /// String constants exposed for callers. Nothing inside this class references them, so
        /// renaming one here changes only external code.
        /// </summary>
        public static class Columns
        {
            public static readonly string StartDate = "startDate";
            public static readonly string EndDate = "endDate";
            public static readonly string LastModifiedBy = "lastModifiedBy";
            public static readonly string LastModified = "lastModified";
            public static readonly string DateInfo = "dateInfo";
            public static readonly string LearningTarget = "target";
            public static readonly string Organizer = "organizer";
            public static readonly string CourseUnits = "courseunits";
            public static readonly string Location = "location";
            public static readonly string CertificateFileId = "certificateFileId";

            public static readonly string UserId = "user_id";
            public static readonly string LastName = "lastname";
            public static readonly string FirstName = "firstname";
            public static readonly string Logon = "logon";
            public static readonly string OrganisationUnitTitles = "organisationUnitTitles";
            public static readonly string Division = "division";
            public static readonly string Status = "statusCode";
            public static readonly string StatusDate = "statusDate";
            public static readonly string Certificate = "certificate";
            public static readonly string CertificateToolTip = "certificateToolTip";
            public static readonly string IsReadOnly = "isReadOnly";

            public static readonly string EducationTime = "educationTime";
        }

        /// <summary>
        /// Returns the first result table, or null when nothing comes back. The mandator is
        /// dereferenced for its Id, so it must not be null.
        /// </summary>
        public static DataTable SelectFilterYears(Mandator mandator)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(
                new SqlParameter("@mandator_id", mandator.Id));           

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows(
                    "sp_GetExternalItemFilterYears", parameters);
                // null covers three cases: no DataSet, no tables, or a first table with zero rows.
                // Callers therefore test for null and never receive an empty table from this
                // method.
                return dataSet != null && dataSet.Tables.Count > 0 &&
                    dataSet.Tables[0].Rows.Count > 0 ? dataSet.Tables[0] : null;
            }
            finally
            {
                // Runs on success and on exception, so a failing procedure call still releases the
                // connection.
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Save an external item.
        /// </summary>
        /// <param name="savingUser">The user that saves the record.</param>
        /// <remarks>
        /// Assumption: User has a mandator and the mandator as a fallback
        /// language defined. 
        /// </remarks>
        public static void Save(
            Veldabex.BizObjects.Model.AdminTool.ContentManagement.ExternalItemModel model,
            AppUser savingUser, bool isReadOnly = false)
        {
            // A null model.Id gives a BOExternalItem with no id, and the core Save treats that as
            // a create. A non-null id makes it an edit.
            var dbobject = new BOExternalItem
            {
                ID = model.Id,

                CourseUnits = model.CourseUnits,
                EndDate = model.EndDate,
                IsReadOnly = isReadOnly,
                LearningTarget = model.LearningTarget,
                Location = model.Location,
                Organizer = model.Organizer,
                StartDate = model.StartDate
            };


            // The ?? operator reads savingUser.Mandator.FallbackLanguage only when
            // model.LanguageId is null, so the assumption in the remarks (a mandator with a
            // fallback language) only matters for models without a language. The mandator id and
            // the acting user both come from savingUser.
            Save(ref dbobject,
                model.ItemType, 
                model.LearningTypeId, 
                model.LearningContent,
                model.LanguageId ?? savingUser.Mandator.FallbackLanguage,
                model.Title,
                model.TitleForLearners,
                model.Description,
                model.EducationTime,
                model.IsVisibleInEducationCard,
                isReadOnly,
                savingUser.MandantId,
                savingUser,
                model.Tag,
                model.DeleteAfterYears,
                model.Authorization,
                model.IsRateable,
                model.ShowRatingFromOthers);

            // Copying the id back means a model that was just created carries its new id.
            // ResetChanges then marks the model as saved.
            model.Id = dbobject.ID;
            model.ResetChanges();
            // other code may assume that the changes of the model object will be saved immediately after the call 
            // of this method; with these calls we want to ensure that the invariants of this will always hold
        }


        /// <summary>
        /// Returns the return code of sp_SaveExternalItem. If the base item could not be stored and
        /// BOItems.SaveItem gave back Guid.Empty, the external row is never written and the result
        /// stays -1. The item is passed by ref so that a null argument can be swapped for a new
        /// object, which the caller then receives with its id filled in.
        /// </summary>
        public static int Save(ref BOExternalItem item, ItemType itemType,
                               int? learningType_id, string learningContent,
                               int languageId,
                               string title,
                               string titleForLearners,
                               string description,
                               int educationTime,
                               bool isVisibleInEducationCard,
                               bool isReadOnly, Guid mandatorId, AppUser currentUser,
                               string tag,
                               int? deleteAfterYears = null,
                               Veldabex.BizObjects.Authorization.Authorization authorization = null,
                               bool isRateable = false,
                               bool showRatingFromOthers = false)
        {
            // Stays -1 unless sp_SaveExternalItem actually runs, so -1 alone cannot tell a failed
            // base-item save apart from a procedure that returned -1 (that second case throws
            // below).
            int return_value = -1;
            DbAccess dbAccess = new DbAccess();

            // Starts as a create. It switches to an edit only when the item already has an id, and
            // the choice decides both the logged action and the wording of the log message.
            EnumAction action = EnumAction.ActNewExternalItem;

            // build stored procedure params
            List<SqlParameter> parameters = new List<SqlParameter>();
            Veldabex.Core.DTO.Item baseItemParameters;
            // Because item is passed by ref, this replacement object goes back to the caller and
            // carries the id that BOItems.SaveItem assigns.
            if (item == null)
            {
                item = new BOExternalItem();
            }

            // Fills the base item with fixed values for external items. Requalification and alert
            // overrides are zero, certificate, image and trainer info are null, and the catalog
            // and permission flags are false. RightGlobal and OwnerId set here are only
            // provisional; the authorization branch below overwrites RightGlobal in every case and
            // OwnerId when an authorization is supplied.
            baseItemParameters = new Veldabex.Core.DTO.Item
                                     {
                                         ItemTypeId = (int) itemType,
                                         IsExternal = 1,
                                         LearningTypeId = learningType_id,
                                         LearningContent = learningContent,
                                         CertificateId = null,
                                         IsAvailableForLearners = 1,
                                         IsVisibleInEducationCard = isVisibleInEducationCard ? 1 : 0,
                                         Title = title,
                                         TitleForLearners = titleForLearners,
                                         Tag = tag,
                                         Description = description,
                                         EducationTime = educationTime,
                                         CanRescore = 0,
                                         CanRescoreAfterExpiration = 0,
                                         Override2ndAlertSpanWeeks = 0,
                                         OverrideAlertSpanMonths = 0,
                                         OverrideInitialMonths = 0,
                                         OverrideSpanMonths = 0,
                                         RequalificationPeriodType = 0,
                                         RequalificationSpanMonths = 0,
                                         IsReadonly = isReadOnly ? 1 : 0,
                                         RightGlobal = null,
                                         OwnerId = 0,
                                         IsLinkGenerated = false,
                                         IsInfoLinkGenerated = false,
                                         ImageFileId = null,
                                         TrainerInfo = null,

                                         // New rating feature
                                         IsRateable = isRateable,
                                         ShowRatingFromOthers = showRatingFromOthers,

                                         IsAvailableForEduCatalog = false,
                                         IsRestrictedByTargetGroup = false,
                                         Costs = null,
                                         CancellationPolicy = null,
                                         Requirements = null,
                                         ContactId = null,
                                         IsPermissionRequired = false,
                                         MaximumParticipants = null,
                                         DeleteAfterYears = deleteAfterYears
                                     };

            // An existing id makes this an edit and is copied into the base item, so
            // BOItems.SaveItem updates that row instead of creating a new one.
            if (item.ID != null)
            {
                action = EnumAction.ActEditExternalItem;
                baseItemParameters.Id = (Guid) item.ID;
            }

            // An explicit authorization sets both the global right and the new owner. Without one,
            // the global right comes from the current user's admin-tool default for this item
            // type, and OwnerId stays 0.
            if (authorization != null)
            {
                baseItemParameters.RightGlobal = (int) authorization.Global;
                baseItemParameters.OwnerId = authorization.NewOwnerId;
            }
            else
            {
                Right global = currentUser.VeldabexSettings.AdminTool.DefaultValues
                    .ItemAuthorization.GetGlobalValue(itemType);
                Right orgUnit = currentUser.VeldabexSettings.AdminTool.DefaultValues
                    .ItemAuthorization.GetOrgUnitValue(itemType);

                // For ExtUnknownScorable the global right is forced to 0, whatever the configured
                // default is.
                if (itemType == ItemType.ExtUnknownScorable)
                    global = 0;

                baseItemParameters.RightGlobal = (int) global;
            }

            // The returned id is assigned through the ID setter. For an edit it is the id that was
            // passed in; for a create it is the new base item id that the external row below is
            // keyed on.
            item.ID = BOItems.SaveItem(currentUser.UserId, mandatorId, item.ID, baseItemParameters);


            // Save ExternalItem
            if (!item.ID.Equals(Guid.Empty))
            {
                parameters.Add(new SqlParameter("@id", item.ID));

                // Empty or null text fields are left out of the parameter list rather than sent as
                // empty strings. The same applies to location, course units and organizer below.
                if (!string.IsNullOrEmpty(item.LearningTarget))
                {
                    parameters.Add(new SqlParameter("@target", item.LearningTarget));
                }
                if (item.StartDate != null)
                {
                    // Ticks of 0 is default(DateTime), that is DateTime.MinValue, and is treated
                    // like a missing date, so the parameter is not sent. The same check is used
                    // for the end date.
                    if (((DateTime)item.StartDate).Ticks != 0) {
                        parameters.Add(new SqlParameter("@startdate", item.StartDate));
                    }
                }
                if (item.EndDate != null)
                {
                    if (((DateTime) item.EndDate).Ticks != 0)
                    {
                        parameters.Add(new SqlParameter("@enddate", item.EndDate));
                    }
                }
                if (!string.IsNullOrEmpty(item.Location))
                {
                    parameters.Add(new SqlParameter("@location", item.Location));
                }
                if (!string.IsNullOrEmpty(item.CourseUnits))
                {
                    parameters.Add(new SqlParameter("@courseunits", item.CourseUnits));
                }
                if (!string.IsNullOrEmpty(item.Organizer))
                {
                    parameters.Add(new SqlParameter("@organizer", item.Organizer));
                }

                DataSet dataSet;
                //execute the sp
                DateTime start = DateTime.Now;
                // The timer starts after the base item is saved, so the logged duration covers
                // only sp_SaveExternalItem.
                try
                {
                    return_value = dbAccess.GetDataSetRows(out dataSet,
                                                           "sp_SaveExternalItem",
                                                           parameters);
                    // Only -1 throws. Any other return code, including other nonzero values, is
                    // returned to the caller and still gets a success log entry.
                    if (return_value == -1)
                        throw new Exception("Problems creating a new ExternalItem check BaseItem creation!!!");

                    // LogAction
                    int duration = Convert.ToInt32((DateTime.Now - start).TotalMilliseconds);
                    // The message reads "modified" for an edit and "created" otherwise. It is
                    // logged against the item id together with the measured milliseconds.
                    currentUser.LogAction(action,
                                      "External Item was "
                                      + (action == EnumAction.ActEditExternalItem ? "modified" : "created") +
                                      " successfully."
                                      , duration, item.ID);
                }
                finally
                {
                    dbAccess.CloseConnection();
                }
            }
            return return_value;
        }

        /// <summary>
        /// Update user information for an external item.
        /// </summary>
        /// <param name="externalItemId">Id of external item.</param>
        /// <param name="userId">User ID.</param>
        public static bool UpdateExternalItemForUser(Guid externalItemId, int userId,
            DateTime? startDate = null, DateTime? endDate = null,
            Guid? certificateFileId = null)
        {
            // Only the optional values that have a value become parameters, so a null start date,
            // end date or certificate is simply not sent. The method returns true only when the
            // procedure returns 0. Exceptions still propagate, after the connection is closed.
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", externalItemId));
            parameters.Add(new SqlParameter("@user_id", userId));
            if (startDate.HasValue)
            {
                parameters.Add(new SqlParameter("@startDate", startDate.Value));
            }
            if (endDate.HasValue)
            {
                parameters.Add(new SqlParameter("@endDate", endDate.Value));
            }
            if (certificateFileId.HasValue)
            {
                parameters.Add(new SqlParameter("@certificateFileId", certificateFileId.Value));
            }
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet = null;
                return dbAccess.GetDataSetRows(out dataSet,
                                        "sp_UpdateExternalItemForUser",
                                        parameters) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Takes the same parameter set as UpdateExternalItemForUser, but throws a
        /// DatabaseException carrying the procedure name and code for any nonzero return, instead
        /// of returning false.
        /// </summary>
        public static void DeleteCertificate(Guid externalItemId, int userId,
            DateTime? startDate = null, DateTime? endDate = null,
            Guid? certificateFileId = null)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", externalItemId));
            parameters.Add(new SqlParameter("@user_id", userId));
            if (startDate.HasValue)
            {
                parameters.Add(new SqlParameter("@startDate", startDate.Value));
            }
            if (endDate.HasValue)
            {
                parameters.Add(new SqlParameter("@endDate", endDate.Value));
            }
            if (certificateFileId.HasValue)
            {
                parameters.Add(new SqlParameter("@certificateFileId", certificateFileId.Value));
            }
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet = null;
                int return_value = dbAccess.GetDataSetRows(out dataSet,
                                        "sp_DeleteExternalItemUserCertificate",
                                        parameters);
                // A return code of 0 is the only outcome treated as success.
                if (return_value != 0) {
                    throw new DatabaseException("sp_DeleteExternalItemUserCertificate", return_value);
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Select info for an external item.
        /// </summary>
        /// <param name="externalItemId">Id of external item.</param>
        public static DataRow SelectItem(Guid externalItemId)
        {
            // Returns the first row of the first table, or null when the item is not found. Any
            // other rows are ignored.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", externalItemId));
            DataSet dataSet;
            try
            {
                dataSet = dbAccess.GetDataSetRows("sp_GetExternalItem", parameters);
                return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 ? dataSet.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Gets user info for external item.
        /// </summary>
        /// <param name="externalItemId">Id of external item.</param>
        /// <param name="userId">User ID.</param>
        public static DataRow GetUserExternalItemData(Guid externalItemId, int userId)
        {
            // Looks up one item-and-user pair. The result is null when the procedure returns no
            // row for that pair.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", externalItemId));
            parameters.Add(new SqlParameter("@user_id", userId));
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetUserExternalItemData", parameters);
                return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 ? dataSet.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }


        /// <summary>
        /// Uses the same procedure as SelectItemForUser but maps the row through Dapper.
        /// QueryFirstOrDefault gives null when there are no rows. Unlike SelectItemForUser, version
        /// is always part of the parameter object, even when it is null. The using block disposes
        /// the connection after the query.
        /// </summary>
        public ExternalItem GetExternalItem(Guid id, IAppUser appUser, int? version)
        {
            using (var con = Database.CreateConnection())
            {
                con.Open();
                return con.QueryFirstOrDefault<ExternalItem>("sp_GetExternalItemForUser",
                    new
                    {
                        @id = id,
                        @user_id = appUser.UserId,
                        @version = version
                    },
                    commandType: System.Data.CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout);
            }
        }

        /// <summary>
        /// Gets user validation for external item.
        /// </summary>
        /// <param name="externalItemId">External item ID.</param>
        /// <param name="userList">List of users.</param>
        ///<param name="mandator_id">mandator ID.</param>
        public static DataTable CheckUserValidation(Guid externalItemId, string[] userList, Guid mandator_id)
        {
            // The user list is converted with ToList before DbUtil.Param builds the parameter, so
            // a null array fails here, before any database call. The result is the first table, or
            // null when no rows come back.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", externalItemId));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(DbUtil.Param("@userIDList", userList.ToList()));
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetUsersForExternalItemForValidation", parameters);
                return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 ? dataSet.Tables[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Select info for an external item.
        /// </summary>
        /// <param name="externalItemId">Id of external item.</param>
        public static DataRow SelectItemForUser(Guid externalItemId, AppUser user, int? versionNumber)
        {
            // @version is added only when a version number is given. With no version the procedure
            // runs without that parameter.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@id", externalItemId));
            parameters.Add(new SqlParameter("@user_id", user.UserId));
            if (versionNumber != null) {
                parameters.Add(new SqlParameter("@version", versionNumber.Value));
            }
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetExternalItemForUser", parameters);
                return dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0 ? dataSet.Tables[0].Rows[0] : null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }


        public static DataTable SelectAll(Guid mandatorId, int languageId,
                                          Field globalSearchField,
                                          string globalSearchValue,
                                          int sortOrder,
                                          ItemType? itemType,
                                          int? year,
                                          int cursorPos, int? maxRecords,
                                          ref int maxRecordsInDatabase, AppUser requestingUser, string lastModifiedByFilter = null)
        {
            DataSet dataSet;
            SqlParameter maxRecordsInDatabaseParam;
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) {Value = mandatorId},
                new SqlParameter("@language_id", SqlDbType.Int) { Value = languageId },
                new SqlParameter("@filterText", SqlDbType.NVarChar, 255) { Value = globalSearchValue },
                new SqlParameter("@filterBy", SqlDbType.Int) {Value = (int) globalSearchField},
                new SqlParameter("@recordsPerPage", SqlDbType.Int) { Value = maxRecords},
                new SqlParameter("@cursorPos", SqlDbType.Int) { Value = cursorPos },
                new SqlParameter("@sortOrder", SqlDbType.Int) {Value = (int) sortOrder},
                new SqlParameter("@itemType", SqlDbType.Int) {Value = (int?) itemType},
                new SqlParameter("@year", SqlDbType.Int) {Value = year},
                new SqlParameter("@lastModifiedByFilter", SqlDbType.NVarChar) {Value = lastModifiedByFilter},
                new SqlParameter("@requestingUser", SqlDbType.Int) { Value = requestingUser.UserId},
                new SqlParameter("@hasFullItemRight", SqlDbType.Bit) { Value = requestingUser.HasFunction(Function.loAdminCanSeeAllItems)},
                (maxRecordsInDatabaseParam = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase) { Direction = ParameterDirection.InputOutput })
            };

            using (var dbAccess = new DbAccess())
            {
                int return_value = dbAccess.GetDataSetRows(out dataSet, "sp_GetExternalItems", parameters);
                // Any nonzero code throws, so callers get either a table or an exception, never a
                // null.
                if (return_value != 0)
                {
                    throw new DatabaseException("sp_GetExternalItems", return_value);
                }
                // Writes the procedure's total back into the ref argument, so the caller learns
                // the full count beyond this page. The value is read through ToString and
                // int.Parse.
                maxRecordsInDatabase = int.Parse(maxRecordsInDatabaseParam.Value.ToString());
                // The first table is returned even when it has no rows, unlike the single-row
                // selects, which turn an empty result into null.
                return dataSet.Tables[0];
            }
        }


        /// <summary>
        /// Use BOItems.DeleteItem instead.
        /// </summary>
        [Obsolete("Delete from BOExternalItems is deprecated, use BOItems.DeleteItem instead.")]
        public static bool Delete(Guid id, AppUser currentUser)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@id", id),
                new SqlParameter("@current_user_id", currentUser.UserId)
            };

            try
            {

                DateTime start = DateTime.Now;
                // Only a return value of exactly 1 counts as failure. Any other value, 0 included,
                // leads to the log entry and true.
                if (dbAccess.Execute("sp_DeleteExternalItem", parameters) == 1)
                    return false;

                // Log Action
                int duration = Convert.ToInt32((DateTime.Now - start).TotalMilliseconds);
                currentUser.LogAction(EnumAction.ActDeleteExternalItem,
                                      "External Item was deleted.", duration, id);

                return true;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }


        /// <summary>
        /// Searches for an ExtUnknownScorable-style item that matches all given fields within the
        /// mandator. Here success is return code 1, not 0 as in the other methods. The id is taken
        /// only when there is exactly one table with exactly one row, so two matching rows give
        /// Guid.Empty just like no match.
        /// </summary>
        public static Guid UnknownScoreableItemExists(int learningTypeId,
                                                      string learningContent,
                                                      string title,
                                                      int educationTime,
                                                      DateTime start,
                                                      DateTime end,
                                                      Guid mandatorId)
        {
            Guid id = Guid.Empty;

            DbAccess dbAccess=new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>
                                                {
                                                    new SqlParameter("@learningType", learningTypeId),
                                                    new SqlParameter("@learningContent", learningContent),
                                                    new SqlParameter("@title", title),
                                                    new SqlParameter("@educationTime", educationTime),
                                                    new SqlParameter("@start", start),
                                                    new SqlParameter("@end", end),
                                                    new SqlParameter("@mandator_id", mandatorId)
                                                };
            try
            {
                DataSet dataSet;
                if (dbAccess.GetDataSetRows(out dataSet,
                                            "sp_GetUnknownScorableItem",
                                            parameters) == 1 && dataSet.Tables.Count == 1 &&
                    dataSet.Tables[0].Rows.Count == 1)
                {
                    // The "id" column is read through its string form and parsed into a Guid.
                    id = new Guid(dataSet.Tables[0].Rows[0]["id"].ToString());
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return id;
        }

        /// <summary>
        /// Sends the item's external fields to a temp-version procedure and returns the same
        /// ExternalItem object, with Version updated from the output parameter. Failures come back
        /// as Result.Fail and are not thrown: a SqlException gives one message and a nonzero return
        /// code gives another that includes the code.
        /// </summary>
        public Result<ExternalItem> CreateTempVersion(ExternalItem item)
        {
            var spName = "sp_CreateExternalItemTempVersion";
            var parameters = new List<SqlParameter>()
            {
                new SqlParameter("id", SqlDbType.UniqueIdentifier) {Value = item.Id},
            };

            // Uses the same omission rules as Save: empty strings and dates whose Ticks are 0 are
            // not sent. ExternalItemCategoryId, by contrast, is always added.
            if (!string.IsNullOrEmpty(item.Target))
            {
                parameters.Add(new SqlParameter("@target", item.Target));
            }

            if (item.StartDate != null)
            {
                if (item.StartDate.Value.Ticks != 0)
                {
                    parameters.Add(new SqlParameter("@startdate", item.StartDate));
                }
            }

            if (item.EndDate != null)
            {
                if (item.EndDate.Value.Ticks != 0)
                {
                    parameters.Add(new SqlParameter("@enddate", item.EndDate));
                }
            }
            if (!string.IsNullOrEmpty(item.Location))
            {
                parameters.Add(new SqlParameter("@location", item.Location));
            }
            if (!string.IsNullOrEmpty(item.CourseUnits))
            {
                parameters.Add(new SqlParameter("@courseunits", item.CourseUnits));
            }
            if (!string.IsNullOrEmpty(item.Organizer))
            {
                parameters.Add(new SqlParameter("@organizer", item.Organizer));
            }

            parameters.Add(new SqlParameter("@externalItemCategory_id", item.ExternalItemCategoryId));

            // Sends the current version and receives the procedure's version back through the same
            // parameter.
            var version = new SqlParameter("version", SqlDbType.Int) { Value = item.Version, Direction = ParameterDirection.InputOutput};
            parameters.Add(version);

            using (var dbAccess = new DbAccess())
            {
                int return_value;

                try
                {
                    return_value = dbAccess.Execute(spName, parameters);
                }
                catch (SqlException)
                {
                    return Result.Fail<ExternalItem>($"SqlException occurred calling {spName}, check the log for details.");
                }

                if(return_value != 0) {
                    return Result.Fail<ExternalItem>($"Call to {spName} failed with return value {return_value}");
                }
            }

            // A DBNull output leaves item.Version unchanged. Otherwise the returned number
            // replaces it.
            if (version != null && version.Value != DBNull.Value)
            {
                item.Version = int.Parse(version.Value.ToString());
            }

            return Result.Ok(item);
        }


        /// <summary>
        /// Delegates to the shared temp-version delete, using the external items table constant and
        /// "id" as its key column. It returns only the Success flag of the result.
        /// </summary>
        public bool RemoveTempVersion(Guid id, int version)
        {
            return DataAccess.DbVersionData.DeleteTempVersion(id, version,
                TableConstants.ExternalItems, "id").Success;
        }

        /// <summary>
        /// Select users for external item.
        /// </summary> 
        /// <param name="externalItemId">Id of external item.</param>
        /// <param name="searchValue">Filter value that can be used.</param>
        ///<param name="assignedUsersOnly">Value for select option.</param>
        /// <param name="sortField">Sort order.</param>
        /// <param name="cursorPos">Value for SQL Select pages (Sql Server 2000).</param>
        /// <param name="maxRecords">Value for SQL Select pages (Sql Server 2000).</param>
        /// <param name="maxRecordsInDatabase">Value for SQL Select pages (Sql Server 2000).</param>
        /// <param name="currentUser">The current user.</param>
        /// <param name="searchField">Search and sort field.</param>
        /// <param name="orgUnitIds">List of OrgUnitIds to limit the result to.</param>
        /// <param name="division">Division to limit the result to.</param>
        public static DataTable SelectUsers(Guid externalItemId, string searchValue,
                       bool? assignedUsersOnly, int sortField, int cursorPos, int? maxRecords,
                       ref int maxRecordsInDatabase, AppUser currentUser, Field searchField = Field.unknown, 
                       string logon = null, List<Guid> orgUnitIds = null, string division = null)
        {
            DataSet dataSet;
            // The raw search text becomes two pattern parameters through DbUtil.SplitSeachPattern,
            // and each part goes to the procedure separately.
            Tuple<string, string> searchPattern = DbUtil.SplitSeachPattern(searchValue, true);
            // Built before the list so that the same object can be read after the call to get the
            // total row count.
            SqlParameter maxRecordsInDatabaseParam = new SqlParameter("@recordsInDatabase", maxRecordsInDatabase) { Direction = ParameterDirection.InputOutput };

            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@itemId", externalItemId),
                new SqlParameter("@pattern1", searchPattern.Item1),
                new SqlParameter("@pattern2", searchPattern.Item2),
                new SqlParameter("@assignedUsersOnly", SqlDbType.Bit) {Value = assignedUsersOnly},
                new SqlParameter("@cursorPos", cursorPos),
                new SqlParameter("@sortOrder", sortField),
                new SqlParameter("@searchField", searchField),

                new SqlParameter("@requestingUserId", currentUser.UserId),
                new SqlParameter("@requestingUserCanSeeAllOus", currentUser.HasFunction(Function.loAdminCanSeeAllOrgUnits)),
                DbUtil.Param("@orgUnitIds", orgUnitIds ?? new List<Guid>()),
                new SqlParameter("@requestingUserMandatorId", SqlDbType.UniqueIdentifier) {Value = currentUser.Mandator.Id},

                maxRecordsInDatabaseParam
            };
            // Logon and division are wrapped in % for substring matching, so "mei" is sent as
            // "%mei%". Empty or null values are not sent at all.
            if (!string.IsNullOrEmpty(logon)) {
                parameters.Add(
                    new SqlParameter("@logon", $"%{logon}%")
                );
            }
            if (!string.IsNullOrEmpty(division)) {
                parameters.Add(
                    new SqlParameter("@division", $"%{division}%")
                );
            }

            // A null maxRecords or -1 leaves @recordsPerPage out entirely. For example, 25 is sent
            // as 25, while -1 sends no page size.
            if (maxRecords != null && maxRecords != -1) {
                parameters.Add(
                    new SqlParameter("@recordsPerPage", maxRecords)
                );
            }

            using (var dbAccess = new DbAccess())
            {
                int return_value = dbAccess.GetDataSetRows(out dataSet, "sp_GetUsersForExternalItem", parameters);
                if (return_value != 0)
                {
                    throw new DatabaseException("sp_GetUsersForExternalItem", return_value);
                }
                // Copies the procedure's total back to the caller, as SelectAll does. Nonzero
                // return codes have already thrown above.
                maxRecordsInDatabase = int.Parse(maxRecordsInDatabaseParam.Value.ToString());
                return dataSet.Tables[0];
            }
        }

        /// <summary>
        /// Assign users to an external item.
        /// </summary>
        /// <param name="externalItemId">Id of external item.</param>
        /// <param name="user">The current user.</param>
        /// <param name="users">List of user ids.</param>
        /// <param name="forceCreatingScores">Overriding Chipcard settings for credit points.</param>
        public static bool AssignUsers(Guid externalItemId, AppUser user, List<int> users, bool forceCreatingScores,
            DateTime? startDate = null, DateTime? endDate = null, Guid? certificateFileId = null)
        {
            // Assigns the listed users to the item in one procedure call, with the Booked progress
            // state and the ExternalItemAssigned reason. forceCreatingScores is sent as 1 or 0.
            // The dates and certificate are sent only when given. The method returns false when
            // the procedure returns nonzero, and in that case nothing is logged.
            DbAccess dbAccess = new DbAccess();
            bool ret = false;
            List<SqlParameter> parameters = new List<SqlParameter>()
            {
                new SqlParameter("@createdBy_user_id", user.UserId),
                new SqlParameter("@item_id", externalItemId),
                new SqlParameter("@forceCreatingCreditPoints", forceCreatingScores ? 1 : 0),
                new SqlParameter("@status", ProgressState.Booked.GetHashCode()),
                DbUtil.Param("@userList", users),
                new SqlParameter("@createdReason_id", (int) CreatedReason.ExternalItemAssigned),
            };
            if (startDate!=null)
            {
                parameters.Add(new SqlParameter("@startDate", startDate.Value));
            }
            if (endDate!=null)
            {
                parameters.Add(new SqlParameter("@endDate", endDate.Value));
            }
            if (certificateFileId!=null)
            {
                parameters.Add(new SqlParameter("@certificateFileId", certificateFileId.Value));
            }

            try
            {
                DateTime start = DateTime.Now;
                if (dbAccess.Execute("sp_UpdateStatsUserItemStatusCurrent", parameters) != 0)
                    return false;

                // Log Action
                int duration = Convert.ToInt32((DateTime.Now - start).TotalMilliseconds);
                // Writes one log entry per user id, and each entry carries the duration of the
                // single shared call. A user id that appears twice in the list is logged twice.
                foreach (int userId in users)
                {
                    user.LogAction(EnumAction.ActAssignExternalItemUser,
                                           string.Format("User {0} was assigned to ExternalItem {1}",
                                                         userId.ToString(), externalItemId.ToString()),
                                           duration, externalItemId);
                }

                ret =  true;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return ret;
        }

        /// <summary>
        /// Assign users to an external item.
        /// </summary>
        /// <param name="externalItemId">Id of external item.</param>
        /// <param name="user">The current user.</param>
        /// <param name="users">List of user ids.</param>
        public static bool AssignUsers(Guid externalItemId, AppUser user, List<int> users,
            DateTime? startDate = null, DateTime? endDate = null, Guid? certificateFileId = null)
        {
            // Calls the main overload with forceCreatingScores set to false, and passes the dates
            // and certificate through unchanged.
            return AssignUsers(externalItemId, user, users, false, startDate, endDate, certificateFileId);
        }

        /// <summary>
        /// Gets all available external itemtypes.
        /// </summary>
        /// <returns>Dictionary for itemtypes, key = id, value = name</returns>
        public static Dictionary<int, string> GetItemTypes(
            Mandator mandator, AppUser user,
            KeyValuePair<int, string>? firstOption = null)
        {
            // Insertion order sets the option order: firstOption first if given, then the
            // mandator's types, then possibly UnknownScorable. Dictionary.Add throws when a key
            // already exists, so firstOption's key must not equal any type's key.
            Dictionary<int, string> result = new Dictionary<int, string>();

            //Add the undefined line, if requested
            if (firstOption != null)
            {
                result.Add(firstOption.Value.Key, firstOption.Value.Value);
            }

            // ExtIgnoreQcmImport is always removed. ExtNoTas and ExtTasOnly are removed only when
            // the mandator's NoTas or TasOnly flag is set.
            var availableExternalItemTypesMinusIgnored
                = new List<ItemType>() {ItemType.ExtIgnoreQcmImport};
            if (mandator.NoTas) {
                availableExternalItemTypesMinusIgnored.Add(ItemType.ExtNoTas);
            }
            if (mandator.TasOnly) {
                availableExternalItemTypesMinusIgnored.Add(ItemType.ExtTasOnly);
            }

            // Keeps only types that appear in both of the mandator's lists and are not excluded.
            // Intersect and Except return distinct elements, so the loop adds each type at most
            // once. Labels come from the resource key "AdminTool.General.ItemTypes.External." plus
            // the enum name.
            foreach (var type in mandator
                .AvailableExternalItemTypes.Intersect(mandator.AvailableItemTypes)
                .Except(availableExternalItemTypesMinusIgnored))
            {
                result.Add(type.GetHashCode(),
                    user.ResourceString($"AdminTool.General.ItemTypes.External.{type}"));
            }

            // Add special UnknownScorable type external item only if at least one 
            // GDVImport exchange logic is defined in ExchangeRules.
            if (mandator.FeatureCreditPoints && mandator.ExchangeManager.HasDefinedExchangers)
            {
                // The first exchanger with GDVIMPORTPOINT logic adds UnknownScorable, and break
                // stops there. Without the break, a second matching exchanger would call Add with
                // the same key and throw.
                foreach (var ec in mandator.ExchangeManager.AvailableExchangers.Values)
                {
                    if (ec.Logic == Veldabex.BizObjects.Model.Exchangers.ExchangerType.ExchangeLogic.GDVIMPORTPOINT) {
                        result.Add(ItemType.ExtUnknownScorable.GetHashCode(),
                            user.ResourceString("AdminTool.General.ItemTypes.External.UnknownScorable"));
                        break;
                    }
                }
            }

            return result;
        }
    }
}
