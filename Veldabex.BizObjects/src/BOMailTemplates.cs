/*
 * Reads and writes mail templates, their per-language subject and body contents, placeholders,
 * recipient settings and variants, and also gathers group mailbox addresses for a user's
 * organisation units. It reaches the database in two styles: some methods go through DbAccess with
 * SqlParameter lists and return DataRow, DataTable or an int return code, while others use Dapper
 * on a connection from Database.CreateConnection and return typed objects. Every database method
 * is static and opens and releases its own connection, so calls share no state apart from the
 * static lists and column-name fields. Variant creation runs from CreateVariantTemplate, which
 * reads the parent through GetTemplate(Guid), builds a codekey suffix template and hands both to
 * the private CreateMailTemplateVariant. The placeholder check queries stored contents first and
 * falls back to the mandator's resource strings only when no stored row matches.
 */
#region Usings
using log4net;
using System;
using System.Collections.Generic;
using Dapper;
using System.Linq;
using System.Net.Mail;
using System.Data.SqlClient;
using System.Data;
using Veldabex.BizObjects.Exceptions;
using Veldabex.BizObjects.Mail;
using Veldabex.Core;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using WELRODOR.Utils;
#endregion
namespace Veldabex.BizObjects
{
    public class BOMailTemplates
    {
        #region Vars
        /// <summary>
        /// Shared logger. Only GetAllUserGroupboxMailAddresses and UpdateOrgUnitsForOrgUnitVariant
        /// write to it, and both log a failure instead of throwing.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOMailTemplates));

        /// <summary>
        /// Process-wide list of template codekeys. It is a non-readonly static List, so anything
        /// any caller adds or removes is seen by every other caller.
        /// </summary>
        public static List<string> CustomSubjectAndBodyTemplates = new List<string>() {
            "AdminTool.Inhalt.Trainings.UserList.Notification"
        };
        #endregion

        #region MailTempDef
        /// <summary>
        /// Column names used to index rows returned by the template procedures, for example by
        /// CreateVariantTemplate and the GetParentAndVariant methods. The fields are static and not
        /// readonly, so reassigning one changes every lookup that uses it.
        /// </summary>
        public static class Columns
        {
            #region Members
            public static string DisplayName = "displayName";
            public static string Subject = "subject";
            public static string Category = "category";
            public static string CategoryId = "categoryId";
            public static string CategorySort = "categorySort";
            public static string Activated = "activated";
            public static string Codekey = "codekey";
            public static string IsVariantTemplate = "isVariantTemplate";
            public static string VariantType = "variantType";
            public static string Id = "id";
            public static string VariantId = "variant_id";
            public static string ParentCodekey = "parentCodeKey";
            public static string IsSysMessage = "isSysMessage";
            public static string Placeholder = "placeholder";
            #endregion
        }

        /// <summary>
        /// Column names read from organisation unit rows in GetAllUserGroupboxMailAddresses, where
        /// a unit's own GroupMailbox takes precedence over ParentGroupMailbox.
        /// </summary>
        public static class MailTemplateColumns
        {
            #region Members
            public static readonly string GroupMailbox = "groupMailbox";
            public static readonly string ParentGroupMailbox = "parentGroupMailbox";
            #endregion
        }

        /// <summary>
        /// The user feature that should show his placeholders in the human resolvable version of a mail template. Used to hide disabled features should they appear in a template.
        /// </summary>
        public enum PlaceholderFeatures
        {
            /// <summary>
            /// Only Unknown has an explicit value. The members after it are numbered implicitly, so
            /// TrainingManagement is 1 and EducationTimeNotification is 5. Inserting a member in
            /// the middle shifts the numbers of all later members.
            /// </summary>
            Unknown = 0,
            TrainingManagement,
            HotelManagement,
            LocationManagement,
            F2Authentication,
            EducationTimeNotification,
        }

        /// <summary>
        /// One row of sp_GetMailTemplateAllLanguagesContents. Dapper fills these properties by
        /// matching column names, so a renamed column leaves its property at its default value.
        /// </summary>
        public class MailTemplateContents
        {
            #region Members
            public Guid Id { get; set; }
            public Guid MandatorId { get; set; }
            public int LanguageId { get; set; }
            public string Codekey { get; set; }
            public string Subject { get; set; }
            public string Body { get; set; }
            public DateTime Created { get; set; }
            #endregion
        }

        /// <summary>
        /// All values are explicit, so reordering the members does not change their numbers.
        /// </summary>
        public enum isSysMessage
        {
            Unknown = 0,
            System = 1,
            AlwaysActive = 2
        }
        #endregion

        #region MethodsDef

        #region Templates

        /// <summary>
        /// Update a template
        /// </summary>
        public static int Update(Guid templateId, string codekey, int category_id, bool activated, int currentUserId, MessageHeader.MessageSensitivityLevel messageSensitivityLevel = MessageHeader.MessageSensitivityLevel.Normal)
        {
            // Builds the parameters for sp_ChangeMailTemplate. The id selects the row and the
            // other values are its new settings.
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@id", templateId));
            parms.Add(new SqlParameter("@codekey", codekey));
            parms.Add(new SqlParameter("@category_id", category_id));
            // The bool is sent as an int, 1 or 0, not as a bit parameter.
            parms.Add(new SqlParameter("@activated", Convert.ToInt32(activated ? 1 : 0)));
            parms.Add(new SqlParameter("@current_user_id", currentUserId));
            // A Normal sensitivity sends no parameter at all, so the procedure's own value for
            // @messageSensitivityHeader applies. Any other level is sent as the enum value.
            if (messageSensitivityLevel != MessageHeader.MessageSensitivityLevel.Normal)
                parms.Add(new SqlParameter("@messageSensitivityHeader", messageSensitivityLevel));

            // DbAccess is not disposed here. The finally block closes the connection on both the
            // success path and the exception path.
            DbAccess dbAccess = new DbAccess();
            try
            {
                // Returns the procedure's return code unchanged. Elsewhere in this class 0 is
                // treated as success (DeleteTemplate, CreateMailTemplateVariant).
                return dbAccess.Execute("sp_ChangeMailTemplate", parms);
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Update a template's contents
        /// </summary>
        public static int UpdateContents(Guid mandator_id, string codekey, int language_id, string subject, string body, int currentUserId)
        {
            // Writes the subject and body for one combination of mandator, codekey and language
            // through sp_ChangeMailTemplateContents. Only these five values are passed to the
            // procedure.
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@mandator_id", mandator_id));
            parms.Add(new SqlParameter("@codekey", codekey));
            parms.Add(new SqlParameter("@language_id", language_id));
            parms.Add(new SqlParameter("@subject", subject));
            parms.Add(new SqlParameter("@body", body));

            DbAccess dbAccess = new DbAccess();
            try
            {
                return dbAccess.Execute("sp_ChangeMailTemplateContents", parms);
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Collects the group mailbox addresses of every organisation unit assigned to the user,
        /// without duplicates. A unit whose row cannot be loaded contributes nothing, and so does a
        /// unit with neither mailbox set.
        /// </summary>
        public static List<MailAddress> GetAllUserGroupboxMailAddresses(Guid mandatorId, int userId)
        {
            List<MailAddress> retList = new List<MailAddress>();

            foreach (var ouId in BOUsersOrganisations.GetUserAssignedOrgUnits(userId))
            {
                // Reset for each unit, so a unit without a mailbox splits an empty string and adds
                // nothing, instead of reusing the previous unit's addresses.
                var rowsStr = string.Empty;
                var orgUnit = BOOrganisationUnits.GetOrganisationUnit(mandatorId, ouId);
                if (orgUnit != null)
                {
                    if (!orgUnit.IsNull(BOMailTemplates.MailTemplateColumns.GroupMailbox) || !orgUnit.IsNull(BOMailTemplates.MailTemplateColumns.ParentGroupMailbox))
                    {
                        rowsStr = !orgUnit.IsNull(BOMailTemplates.MailTemplateColumns.GroupMailbox) ? orgUnit[BOMailTemplates.MailTemplateColumns.GroupMailbox].ToString() : orgUnit[BOMailTemplates.MailTemplateColumns.ParentGroupMailbox].ToString();
                    }

                    var mailAddresses = rowsStr.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var mailAddress in mailAddresses)
                    {
                        try
                        {
                            // The MailAddress constructor throws on malformed text. The catch
                            // below logs the entry and moves on, so one bad address does not stop
                            // the others.
                            var ma = new MailAddress(mailAddress);
                            // Relies on MailAddress equality, so the same address found under two
                            // units is added only once.
                            if (!retList.Contains(ma))
                            {
                                retList.Add(ma);
                            }
                        }
                        catch
                        {
                            // The message includes the raw mailbox string and the failing part, so
                            // the log entry identifies which unit and which entry could not be
                            // parsed.
                            log.Error($"Error occured during the construction of the mail address from the groupMailBox. Mandator id - {mandatorId}, userId - {userId}, OUID - {ouId}, groupMailBox - {rowsStr}, mailAddress - {mailAddress}");
                        }
                    }
                }
            }

            return retList;
        }

        /// <summary>
        /// Update the template's defined placeholders.
        /// The procedure will delete all existing rows for the defined template and recreate them from the given parameter array.
        /// </summary>
        public static int UpdatePlaceholders(string codekey, List<string> placeholders)
        {
            // Per the summary, the procedure replaces the whole placeholder set for the codekey.
            // Callers must therefore pass the complete list every time, not only new entries.
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@codekey", codekey));
            // DbUtil.Param turns the whole list into one parameter, so the set is sent in a single
            // call rather than one call per placeholder.
            parms.Add(DbUtil.Param("@tblPlaceholders", placeholders));
            DbAccess dbAccess = new DbAccess();
            try
            {
                return dbAccess.Execute("sp_ChangeMailTemplatePlaceholders", parms);
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Remove the template's contents for the specified language
        /// </summary>
        public static int RemoveContents(Guid mandator_id, string codekey, int language_id, int currentUserId)
        {
            // Deletes the contents of one language through sp_RemoveMailTemplateContents. Only
            // mandator, codekey and language are sent.
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@mandator_id", mandator_id));
            parms.Add(new SqlParameter("@codekey", codekey));
            parms.Add(new SqlParameter("@language_id", language_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                return dbAccess.Execute("sp_RemoveMailTemplateContents", parms);
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Update a template's specific recipients.
        /// You can either call this procedure with notificationMailAddressesReceive = 1, roleReceive = 0 and role_id = 0 to set mail addresses as recipients
        /// roleReceive = 1 roleReceive = 0 and role_id = 0 to set users based on a role as recipients 
        /// or notificationMailAddressesReceive = 0 roleReceive = 1 and role_id > 0 
        /// and group managers (organisationUnitManagersReceive) or organisation unit delegates (organisationUnitDelegatesReceive) as recipients.
        /// </summary>
        public static int UpdateRecipients(Guid mandator_id, string codekey, Int16 currentUserReceive, Int16 effectedUserReceive, Int16 specificUsersReceive, int specificUsersGroup_id, Int16 notificationMailAddressesReceive, string notificationMailAddresses, Int16 roleReceive, int role_id, Int16 targetGroupManagersReceive, Int16 usersByItemReceive, Int16 usersBySelfRegistrationLinkReceive, Int16 trainingNotificationAddressesReceive, Int16 documentNotificationAddressesReceive, Int16 trainersReceive, Int16 trainerBossesReceive, Int16 trainingOrganizerReceive, Int16 trainingLocation, Int16 hotelReceive, Int16 organisationRolesReceive, Int16 organisationUnitManagersReceive, Int16 organisationUnitDelegatesReceive, Int16 senderType, Int16 signatureType, Int16 groupMailboxReceive)
        {
            // The Int16 flags are passed through exactly as given. The combinations the summary
            // describes are not checked here and are left to the procedure.
            List<SqlParameter> parms = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", mandator_id),
                new SqlParameter("@codekey", codekey),
                new SqlParameter("@currentUserReceive", currentUserReceive),
                new SqlParameter("@effectedUserReceive", effectedUserReceive),
                new SqlParameter("@specificUsersReceive", specificUsersReceive),
                new SqlParameter("@organisationRolesReceive", organisationRolesReceive),
                new SqlParameter("@targetGroupManagersReceive", targetGroupManagersReceive),
                new SqlParameter("@usersByItemReceive", usersByItemReceive),
                new SqlParameter("@usersBySelfRegistrationLinkReceive", usersBySelfRegistrationLinkReceive),
                new SqlParameter("@trainingNotificationAddressesReceive", trainingNotificationAddressesReceive),
                new SqlParameter("@documentNotificationAddressesReceive", documentNotificationAddressesReceive),
                new SqlParameter("@trainersReceive", trainersReceive),
                new SqlParameter("@trainerBossesReceive", trainerBossesReceive),
                new SqlParameter("@trainingOrganizerReceive", trainingOrganizerReceive),
                new SqlParameter("@trainingLocation", trainingLocation),
                new SqlParameter("@hotelReceive", hotelReceive),
                new SqlParameter("@roleReceive", roleReceive),
                new SqlParameter("@notificationMailAddressesReceive", notificationMailAddressesReceive),
                new SqlParameter("@organisationUnitManagersReceive", organisationUnitManagersReceive),
                new SqlParameter("@organisationUnitDelegatesReceive", organisationUnitDelegatesReceive),
                new SqlParameter("@senderType", senderType),
                new SqlParameter("@signatureType", signatureType),
                new SqlParameter("@groupMailboxReceive", groupMailboxReceive)
            };
            // The three optional values are sent only when they carry data: a positive group id, a
            // non-empty address string and a positive role id. Otherwise the parameter is omitted
            // and the procedure's default applies. For example, role_id = 0 sends no @role_id.
            if (specificUsersGroup_id > 0)
                parms.Add(new SqlParameter("@specificUsersGroup_id", specificUsersGroup_id));

            if (!String.IsNullOrEmpty(notificationMailAddresses))
                parms.Add(new SqlParameter("@notificationMailAddresses", notificationMailAddresses));

            if (role_id > 0)
                parms.Add(new SqlParameter("@role_id", role_id));

            // Unlike the methods above, this one releases DbAccess through using, which disposes
            // it even if Execute throws.
            using (DbAccess dbAccess = new DbAccess())
            {
                return dbAccess.Execute("sp_ChangeMailTemplateRecipients", parms);
            }
        }

        /// <summary>
        /// Gets mail template data
        /// </summary>
        public static MailTemplate GetMailTemplate(Guid mandatorId, string codekey)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // Dapper's QuerySingle throws an InvalidOperationException when the procedure
                // returns no row or more than one row. GetTemplate(Guid, string) calls the same
                // procedure but returns null when no row comes back.
                return conn.QuerySingle<MailTemplate>("sp_GetMailTemplateDataFromCodekey", new { mandator_id = mandatorId, codekey }, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout);
            }
        }

        /// <summary>
        /// Gets a template from the specified mandator
        /// </summary>
        public static DataRow GetTemplate(Guid mandator_id, string codekey)
        {
            // Returns the first row of the first result table of
            // sp_GetMailTemplateDataFromCodekey, or null when there is no table or no row.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@mandator_id", mandator_id));
            parms.Add(new SqlParameter("@codekey", codekey));
            DataSet dbDataSet = null;
            try
            {
                dbDataSet = dbAccess.GetDataSetRows("sp_GetMailTemplateDataFromCodekey", parms);
                if (dbDataSet != null)
                {
                    if (dbDataSet.Tables.Count > 0 && dbDataSet.Tables[0].Rows.Count > 0)
                    {
                        return dbDataSet.Tables[0].Rows[0];
                    }
                }
            }
            finally
            {
                // Dispose and CloseConnection run on every path, including the one where a row has
                // already been selected as the return value.
                if (dbDataSet != null)
                {
                    dbDataSet.Dispose();
                }
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Gets mail template data
        /// </summary>
        public static MailTemplate GetMailTemplateOUVariantForUser(int userId, string baseTemplateCodekey)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // QuerySingleOrDefault returns null when the user has no matching variant, but it
                // still throws if the procedure returns more than one row.
                return conn.QuerySingleOrDefault<MailTemplate>("sp_GetMailTemplateOUVariantForUser", new { userId, baseTemplateCodekey }, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout);
            }
        }

        /// <summary>
        /// Gets an OU Specific variant for a mail template that's defined for an Organization Unit and its parents
        /// </summary>
        public static MailTemplate GetOUSpecificMailTemplate(string baseTemplateCodekey, Guid mandatorId, Guid? organisationUnitId)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // A null organisationUnitId is sent as a database NULL. QuerySingle throws unless
                // exactly one row comes back.
                return conn.QuerySingle<MailTemplate>("sp_GetOUSpecificMailTemplate", new { baseTemplateCodekey, mandatorId, organisationUnitId }, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout);
            }
        }

        /// <summary>
        /// Gets a template by its id
        /// </summary>
        public static DataRow GetTemplate(Guid templateId)
        {
            // The type is set explicitly to UniqueIdentifier so the id is bound as a GUID for the
            // table-valued function.
            List<SqlParameter> parameters = new List<SqlParameter>
            {
                new SqlParameter("@id", SqlDbType.UniqueIdentifier) { Value = templateId }
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dbDataSet;

                // Evaluation stops at the first false test, so the data set is inspected only when
                // the call returned 0. A nonzero code, a missing table or an empty table all yield
                // null.
                if (dbAccess.GetDataSetRowsForTableValuedFunction(out dbDataSet, "fn_GetMailTemplateById", parameters) == 0 && dbDataSet != null && dbDataSet.Tables.Count > 0 && dbDataSet.Tables[0].Rows.Count > 0)
                {
                    return dbDataSet.Tables[0].Rows[0];
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a template's contents from the specified mandator
        /// </summary>
        public static DataRow GetTemplateContents(Guid mandator_id, string codekey, int language_id)
        {
            // Same pattern as GetTemplate(Guid, string), but reads sp_GetMailTemplateContents for
            // a single language and returns null when that language has no contents row.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@mandator_id", mandator_id));
            parms.Add(new SqlParameter("@codekey", codekey));
            parms.Add(new SqlParameter("@language_id", language_id));
            DataSet dbDataSet = null;
            try
            {
                dbDataSet = dbAccess.GetDataSetRows("sp_GetMailTemplateContents", parms);
                if (dbDataSet != null)
                {
                    if (dbDataSet.Tables.Count > 0 && dbDataSet.Tables[0].Rows.Count > 0)
                    {
                        return dbDataSet.Tables[0].Rows[0];
                    }
                }
            }
            finally
            {
                if (dbDataSet != null)
                {
                    dbDataSet.Dispose();
                }
                dbAccess.CloseConnection();
            }
            return null;
        }


        /// <summary>
        /// Returns one MailTemplateContents per stored language, or an empty list when none exist.
        /// </summary>
        public static List<MailTemplateContents> GetTemplateAllLanguagesContents(Guid mandator_id, string codekey)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // buffered: true together with ToList reads every row before the using block
                // disposes the connection.
                return conn.Query<MailTemplateContents>("sp_GetMailTemplateAllLanguagesContents", new { mandator_id, codekey }, buffered: true, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        public enum SortOrder
        {
            NameAsc = 1,
            NameDesc = -1,
            SubjectAsc = 2,
            SubjectDesc = -2,
            CategoryAsc = 3,
            CategoryDesc = -3,
            ActivatedAsc = 4,
            ActivatedDesc = -4,

            LanguageAsc = 5,
            LanguageDesc = -5,
        }



        /// <summary>
        /// Gets the templates from the specified DB
        /// </summary>
        public static DataTable GetTemplates(Guid mandator_id, int? language_id, int? category_id, bool? activatedFilter, string globalSearch, string subjectFilter, SortOrder sortOrder, Dictionary<int, string> categoryTranslations, Dictionary<int, string> activeTranslation, List<int> excludedCategories, int cursorPosition, int? recordsPerPage, ref int totalRecords)
        {
            // Filtered, sorted and paged template list. totalRecords receives the unpaged row
            // count reported by the procedure.
            DbAccess dbAccess = new DbAccess();
            // Set before any work, so it stays 0 when the procedure returns no data set and the
            // method returns null.
            totalRecords = 0;

            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@mandator_id", mandator_id));

            // Loads the mandator twice, once for the codekey translations and once for the subject
            // translations of the requested language. These are later sent as the @codeKeys and
            // @subjects lists.
            var categoryCodeKeys = BOMandator.GetMandator(mandator_id).MailTemplateCodeKeys(language_id);
            var templateSubjects = BOMandator.GetMandator(mandator_id).MailTemplateSubjects(language_id);
            // Each optional filter becomes a parameter only when it has a value, so a null filter
            // leaves that condition to the procedure's default.
            if (language_id.HasValue)
                parms.Add(new SqlParameter("@language_id", language_id.Value));
            if (category_id.HasValue)
                parms.Add(new SqlParameter("@category_id", category_id.Value));
            if (activatedFilter.HasValue)
                parms.Add(new SqlParameter("@activatedFilter", Convert.ToInt32(activatedFilter.Value ? 1 : 0)));
            if (!String.IsNullOrEmpty(subjectFilter))
                parms.Add(new SqlParameter("@subjectFilter", Database.GetSearchFilter(subjectFilter)));
            if (!String.IsNullOrEmpty(globalSearch))
                parms.Add(new SqlParameter("@globalSearch", Database.GetSearchFilter(globalSearch)));
            // Positions of zero or below are clamped to 1. For example, 0 and -5 both send
            // @cursorPos = 1, while 7 sends 7.
            if (cursorPosition > 0)
                parms.Add(new SqlParameter("@cursorPos", cursorPosition));
            else
                parms.Add(new SqlParameter("@cursorPos", 1));
            // A page size such as 20 is sent as given. A null value or -1 adds @recordsPerPage
            // typed as Int with no value assigned, which leaves the page size to the procedure.
            parms.Add((recordsPerPage.HasValue == true && -1 != recordsPerPage.Value) ? new SqlParameter("@recordsPerPage", recordsPerPage) : new SqlParameter("@recordsPerPage", SqlDbType.Int));

            // Each translation or exclusion list is added only when it is non-null and non-empty,
            // so an empty dictionary and a null one behave the same way.
            if (templateSubjects != null && templateSubjects.Count > 0)
            {
                parms.Add(DbUtil.Param("@subjects", templateSubjects.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)).ToList()));
            }

            if (categoryCodeKeys != null && categoryCodeKeys.Count > 0)
            {
                parms.Add(DbUtil.Param("@codeKeys", categoryCodeKeys.Select(x => new KeyValuePair<string, string>(x.Key, x.Value)).ToList()));
            }

            if (categoryTranslations != null && categoryTranslations.Count > 0)
            {
                // Integer keys are converted to strings so that every translation list has the
                // same string/string key-value shape.
                parms.Add(DbUtil.Param("@categories", categoryTranslations.Select(x => new KeyValuePair<string, string>(x.Key.ToString(), x.Value)).ToList()));
            }

            if (activeTranslation != null && activeTranslation.Count > 0)
            {
                parms.Add(DbUtil.Param("@activeKeys", activeTranslation.Select(x => new KeyValuePair<string, string>(x.Key.ToString(), x.Value)).ToList()));
            }

            if (excludedCategories != null && excludedCategories.Count > 0)
            {
                parms.Add(DbUtil.Param("@excludedCategories", excludedCategories));
            }

            // The enum's signed value is what the procedure receives, for example CategoryDesc
            // sends -3.
            parms.Add(new SqlParameter("@sortOrder", (int)sortOrder));

            // Output parameter that carries the total count back. Its initial value, 0, is only
            // what is sent in.
            var recordsInDB = new SqlParameter("@recordsInDatabase", totalRecords) { Direction = ParameterDirection.Output };
            parms.Add(recordsInDB);

            DataSet dbDataSet = null;
            try
            {
                dbDataSet = dbAccess.GetDataSetRows("sp_GetMailTemplates", parms);
                if (dbDataSet != null && dbDataSet.Tables.Count > 0)
                {
                    // Output parameters are populated only after the procedure has run, so the
                    // count is read here. It is read only when a table came back, otherwise
                    // totalRecords stays 0.
                    totalRecords = Convert.ToInt32(recordsInDB.Value);
                    return dbDataSet.Tables[0];
                }
            }
            finally
            {
                if (dbDataSet != null)
                {
                    dbDataSet.Dispose();
                }
                dbAccess.CloseConnection();
            }

            return null;
        }

        /// <summary>
        /// Gets the template placeholders by codekey
        /// </summary>
        public static DataTable GetPlaceholders(string codekey)
        {
            // Returns the first result table even when it has no rows. Null is returned only when
            // the procedure produced no table at all.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@codekey", codekey));
            DataSet dbDataSet = null;
            try
            {
                dbDataSet = dbAccess.GetDataSetRows("sp_GetMailTemplatePlaceholders", parms);
                if (dbDataSet != null)
                {
                    if (dbDataSet.Tables.Count > 0)
                    {
                        return dbDataSet.Tables[0];
                    }
                }
            }
            finally
            {
                if (dbDataSet != null)
                {
                    dbDataSet.Dispose();
                }
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Create Mail Template Variant, which in turn will creates MailTemplate Record.
        /// </summary>
        static private Guid CreateMailTemplateVariant(Guid mailTemplateParent, int creatingUserId, string codeKeySuffixTemplate, MailTemplateVariantType variantType = MailTemplateVariantType.StandardVariant)
        {
            // Output parameter that receives the id of the newly created variant template.
            var variantIdParameter = new SqlParameter("VariantTemplateId", SqlDbType.UniqueIdentifier) { Direction = ParameterDirection.Output };

            var procedureParameters = new List<SqlParameter>
            {
                new SqlParameter("ParentTemplateId", SqlDbType.UniqueIdentifier) { Value = mailTemplateParent },
                new SqlParameter("CreatingUserId", SqlDbType.Int) { Value = creatingUserId },
                new SqlParameter("CodeKeySuffixTemplate", SqlDbType.NVarChar, 100) { Value = codeKeySuffixTemplate },
                new SqlParameter("VariantType", SqlDbType.TinyInt) { Value = variantType },
                variantIdParameter
            };

            using (var dbAccess = new DbAccess())
            {
                // Any nonzero return code becomes a DatabaseException. A Guid is therefore
                // returned only after the procedure reports success.
                var code = dbAccess.Execute("sp_CreateMailTemplateVariant", procedureParameters);

                if (code != 0)
                {
                    throw new DatabaseException("sp_CreateMailTemplateVariant", code);
                }
                // Converts the output value to a Guid once the procedure has filled it.
                return WELRODOR.Utils.CommonHelper.GetGuid(variantIdParameter.Value);
            }
        }

        /// <summary>
        /// Maps each organisation unit id returned for the variant to its title.
        /// </summary>
        public static Dictionary<Guid, string> GetOrgUnitsForOrgUnitVariant(Guid? variantId, string parentCodekey, Guid mandatorId)
        {
            using (var conn = Database.CreateConnection())
            {
                // The connection is not opened here, because Dapper opens a closed connection for
                // the query and closes it again afterwards.
                var pairs = conn.Query("sp_GetOrgUnitsForOrgUnitVariantVariantMailTemplate",
                    new { variantId, parentCodekey, mandatorId },
                    buffered: true,
                    commandType: CommandType.StoredProcedure,
                    commandTimeout: Database.CommandTimeout);

                // ToDictionary throws an ArgumentException if the procedure returns the same
                // organisation unit twice. The rows are read dynamically through their
                // organisationUnit_id and title columns.
                return pairs.ToDictionary(pair => (Guid)WELRODOR.Utils.CommonHelper.GetGuid(pair.organisationUnit_id), pair => (string)pair.title);
            }
        }

        /// <summary>
        /// Sends the variant id and the full list of organisation unit ids to
        /// sp_ChangeMailTemplateOrgUnitsVariant.
        /// </summary>
        public static bool UpdateOrgUnitsForOrgUnitVariant(Guid variantId, List<Guid> ous)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                try
                {
                    // The Guid list becomes a one-column DataTable named "value", sent as a
                    // table-valued parameter of type dbo.typeGuidList.
                    var parameter = new DynamicParameters(new
                    {
                        variantId,
                        ouList = DbUtil.ConvertToDataTable(ous, "value").AsTableValuedParameter("dbo.typeGuidList")
                    });

                    // Returns true only when Dapper reports more than zero affected rows, so a
                    // call that changes nothing returns false.
                    return conn.Execute("sp_ChangeMailTemplateOrgUnitsVariant", parameter, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout) > 0;
                }
                catch (SqlException exception)
                {
                    // Only SqlException is caught, logged and turned into false. Every other
                    // exception type reaches the caller.
                    log.Error("SQL Exception occurred when executing sp_ChangeMailTemplateOrgUnitsVariant", exception);
                    return false;
                }
            }

        }
        /// <summary>
        /// Creates a variant of the given parent template.
        /// </summary>
        /// <param name="appUser">The user creating the variant</param>
        /// <param name="parentId">Id of the parent template</param>
        /// <param name="variantType">The kind of variant to create</param>
        /// <returns>Id of the created variant template</returns>
        public static Guid CreateVariantTemplate(AppUser appUser, Guid parentId, MailTemplateVariantType variantType)
        {
            // GetTemplate returns null for an unknown parentId, and indexing null on the next line
            // then throws a NullReferenceException.
            var parent = GetTemplate(parentId);
            // A StandardVariant takes its whole suffix template from the mandator resource
            // "<parent codekey>.VariantCodeKeyTemplate". Any other type builds "<parent
            // codekey>.<user resource OU.VariantCodeKeyTemplate>". For example, parent "Abc" with
            // resource text "Ou" gives "Abc.Ou".
            var codekeyTemplate = variantType == MailTemplateVariantType.StandardVariant ? $"{appUser.Mandator.ResourceString(parent[Columns.Codekey] + ".VariantCodeKeyTemplate")}" : $"{parent[Columns.Codekey]}.{appUser.ResourceString("OU.VariantCodeKeyTemplate")}";

            // The parent id is read back from the loaded row, not taken from the parentId
            // argument.
            return CreateMailTemplateVariant(WELRODOR.Utils.CommonHelper.GetGuid(parent[Columns.Id]), appUser.UserId, codekeyTemplate, variantType);
        }

        public static DataTable GetCategories()
        {
            // Calls sp_GetMailTemplateCategories with an empty parameter list and returns its
            // first table, or null if no table came back.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>();
            DataSet dbDataSet = null;
            try
            {
                dbDataSet = dbAccess.GetDataSetRows("sp_GetMailTemplateCategories", parms);
                if (dbDataSet != null)
                {
                    if (dbDataSet.Tables.Count > 0)
                    {
                        return dbDataSet.Tables[0];
                    }
                }
            }
            finally
            {
                if (dbDataSet != null)
                {
                    dbDataSet.Dispose();
                }
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Selects from a table-valued function with a text command. Dapper binds the three
        /// arguments to the named parameters and maps the columns onto OrgUnitMailTemplateNode by
        /// name.
        /// </summary>
        public static List<OrgUnitMailTemplateNode> GetTemplateOrgUnitsTree(Guid? variantId, string parentCodeKey, Guid mandatorId)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                return conn.Query<OrgUnitMailTemplateNode>("SELECT * FROM fn_GetMailTemplateVariantOrgUnits(@variantId, @parentCodeKey, @mandatorId)", new { variantId, parentCodeKey, mandatorId }, buffered: true, commandType: CommandType.Text, commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        public static DataTable GetTemplatesForOrgUnit(Guid orgUnitId, Guid mandatorId)
        {
            // Same DbAccess pattern as GetCategories. It returns the first table of
            // sp_GetTemplatesForOrgUnit, or null when there is none.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parms = new List<SqlParameter>
            {
                new SqlParameter("orgUnitId" , SqlDbType.UniqueIdentifier) { Value = orgUnitId},
                new SqlParameter("mandatorId" , SqlDbType.UniqueIdentifier) { Value = mandatorId}
            };
            DataSet dataSet = null;
            try
            {
                dataSet = dbAccess.GetDataSetRows("sp_GetTemplatesForOrgUnit", parms);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }
            finally
            {
                if (dataSet != null)
                {
                    dataSet.Dispose();
                }

                dbAccess.CloseConnection();
            }
            return null;
        }
        public static List<Guid> GetTemplateAssignedOrgUnits(Guid variantId)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // Query<Guid> maps the first column of each function row to a Guid, so the result
                // has one id per assigned organisation unit.
                return conn.Query<Guid>("SELECT * FROM fn_GetMailTemplateVariantAssignedOrgUnits(@variantId)", new { variantId }, buffered: true, commandType: CommandType.Text, commandTimeout: Database.CommandTimeout).ToList();
            }
        }

        public static string GetNextAvailableOUVariantName(string suffix)
        {
            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // FirstOrDefault gives null when the procedure returns no row. Any row after the
                // first is ignored.
                return conn.Query<string>("sp_GetNextAvailableOUVariantName", new { suffix }, buffered: true, commandType: CommandType.StoredProcedure, commandTimeout: Database.CommandTimeout).FirstOrDefault();
            }
        }

        /// <summary>
        /// Asks sp_IsVariantCodekeyUnique whether variantCodekey is still free for this template
        /// and mandator.
        /// </summary>
        public static bool IsVariantCodeKeyValid(Guid templateId, string variantCodekey, Guid mandatorId)
        {
            // Output bit that the procedure fills with the uniqueness result.
            var isUniqueParameter = new SqlParameter("isUnique", SqlDbType.Bit) { Direction = ParameterDirection.Output };

            var procedureParameters = new List<SqlParameter>
            {
                new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = templateId },
                new SqlParameter("variantCodekey", SqlDbType.NVarChar, 256) { Value = variantCodekey },
                new SqlParameter("mandatorId", SqlDbType.UniqueIdentifier) { Value = mandatorId },
                isUniqueParameter
            };

            using (var dbAccess = new DbAccess())
            {
                var code = dbAccess.Execute("sp_IsVariantCodekeyUnique", procedureParameters);

                // A nonzero return code throws instead of returning false, so false always means
                // the procedure ran and reported the codekey as not unique.
                if (code != 0)
                {
                    throw new DatabaseException("sp_IsVariantCodekeyUnique", code);
                }
                // The output value is converted with false passed as the default argument.
                return WELRODOR.Utils.CommonHelper.SafeParse(isUniqueParameter.Value, false);
            }
        }

        public static bool DeleteTemplate(Guid templateId)
        {
            var procedureParameters = new List<SqlParameter>
            {
                new SqlParameter("id", SqlDbType.UniqueIdentifier) { Value = templateId }
            };

            using (var dbAccess = new DbAccess())
            {
                // Maps the return code to a bool: 0 gives true and any other code gives false.
                // Unlike CreateMailTemplateVariant, a failure code does not throw.
                return dbAccess.Execute("sp_DeleteTemplate", procedureParameters) == 0;
            }
        }

        public static List<KeyValuePair<Guid, string>> GetParentAndVariantTemplateOptions(Mandator mandator, int languageId, string parentCodekey, MailTemplateVariantType? variantType = null)
        {
            // A null variantType boxes to null, so the parameter carries no value and the
            // procedure's default applies.
            var procedureParameters = new List<SqlParameter>
            {
                new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator.Id },
                new SqlParameter("parentCodekey", SqlDbType.NVarChar, 256) { Value = parentCodekey },
                new SqlParameter("variantType", SqlDbType.TinyInt) { Value = variantType }
            };
            // Filled through the out argument inside the using block and read after DbAccess is
            // disposed. This works because a DataSet holds its rows in memory.
            DataSet dataset;

            using (var dbAccess = new DbAccess())
            {
                // A nonzero return code throws, so the loop below runs only after the procedure
                // succeeded. It assumes the first table exists.
                var code = dbAccess.GetDataSetRows(out dataset, "sp_GetMailTemplateParentAndVariants", procedureParameters);
                if (code != 0)
                {
                    throw new DatabaseException("sp_GetMailTemplateParentAndVariants", code);
                }
            }
            var result = new List<KeyValuePair<Guid, string>>();
            foreach (DataRow row in dataset.Tables[0].Rows)
            {
                Guid id = WELRODOR.Utils.CommonHelper.GetGuid(row[Columns.Id]);
                string codeKey = row[Columns.Codekey].ToString();
                // The parent row, recognised by codekey == parentCodekey, is labelled with the
                // mandator's "AdminTool.General.Standard" text in the given language. Variants are
                // labelled with their own codekey.
                result.Add(new KeyValuePair<Guid, string>(id, codeKey == parentCodekey ? mandator.ResourceString(languageId, "AdminTool.General.Standard") : codeKey));
            }
            return result;
        }

        /// <summary>
        /// Builds a template info object for the parent and for each variant of parentCodekey,
        /// optionally filtered by the activated value and by variant type.
        /// </summary>
        public static List<Veldabex.Core.DTO.MailTemplatelnfo> GetParentAndVariantMailTemplates(Mandator mandator, int languageId, string parentCodekey, int? activated, MailTemplateVariantType? variantType = null)
        {
            var procedureParameters = new List<SqlParameter>
            {
                new SqlParameter("mandator_id", SqlDbType.UniqueIdentifier) { Value = mandator.Id },
                new SqlParameter("parentCodekey", SqlDbType.NVarChar, 256) { Value = parentCodekey },
                new SqlParameter("activated", SqlDbType.Int) { Value = activated },
                new SqlParameter("variantType", SqlDbType.TinyInt) { Value = variantType }
            };
            DataSet dataset;

            using (var dbAccess = new DbAccess())
            {
                var code = dbAccess.GetDataSetRows(out dataset, "sp_GetMailTemplateParentAndVariants", procedureParameters);
                if (code != 0)
                {
                    throw new DatabaseException("sp_GetMailTemplateParentAndVariants", code);
                }
            }
            var result = new List<Veldabex.Core.DTO.MailTemplatelnfo>();
            foreach (DataRow row in dataset.Tables[0].Rows)
            {
                Guid id = WELRODOR.Utils.CommonHelper.GetGuid(row[Columns.Id]);
                string codeKey = row[Columns.Codekey].ToString();
                // Name is filled only for the parent, while NameOrCodeKey falls back to the
                // codekey for variants. For the parent, the resource lookup therefore runs twice.
                result.Add(new Veldabex.Core.DTO.MailTemplatelnfo
                {
                    Id = id,
                    CodeKey = codeKey,
                    Name = codeKey.Equals(parentCodekey) ? GetTemplateNameForCodekey(mandator, languageId, codeKey) : string.Empty,
                    NameOrCodeKey = codeKey.Equals(parentCodekey) ? GetTemplateNameForCodekey(mandator, languageId, codeKey) : codeKey,
                    IsVariantTemplate = WELRODOR.Utils.CommonHelper.GetBool(row[Columns.IsVariantTemplate], false),
                    VariantType = row[Columns.VariantType] != DBNull.Value ? (MailTemplateVariantType?)WELRODOR.Utils.CommonHelper.ParseEnum<Veldabex.Core.Enums.MailTemplateVariantType>(row[Columns.VariantType].ToString(), true) : null
                });
            }

            // Sorted by the display text, so the parent's localized name sits among its variants'
            // codekeys instead of always coming first.
            return result.OrderBy(t => t.NameOrCodeKey).ToList();
        }

        public static string GetTemplateNameForCodekey(Mandator mandator, int languageId, string codekey)
        {
            // Resource key built from the codekey. For example, codekey "Abc" looks up
            // "MailTemplate.Abc.Name" in the given language.
            return mandator.ResourceString(languageId, $"MailTemplate.{codekey}.Name");
        }

        /// <summary>
        /// Reports whether a placeholder appears in the subject or body of the base template or of
        /// its variants whose variantType is 1. It checks stored contents first and then the base
        /// template's resource strings.
        /// </summary>
        public static bool DoesBaseTemplateOrOUVariantsContainsPlaceholder(Mandator mandator, string codekey, string placeholder, int? languageId = null)
        {
            //sanity check in the beginning

            if (!placeholder.StartsWith("{"))
            {
                // Normalises the placeholder to its braced form. "Name" and "{Name" both become
                // "{Name}". A null placeholder throws at StartsWith.
                placeholder = "{" + placeholder;
            }
            if (!placeholder.EndsWith("}"))
            {
                placeholder = placeholder + "}";
            }

            var containedInDB = false;

            using (var conn = Database.CreateConnection())
            {
                conn.Open();
                // Counts content rows for the codekey or its variantType 1 variants whose subject
                // or body matches the LIKE pattern from DbUtil.WildcardSearch. A null languageId
                // matches every language and a value limits the search to that language.
                containedInDB = conn.ExecuteScalar<int>(
                @"
                    SELECT  COUNT(id)
                    FROM    tblMailTemplateContents
                    WHERE   
                        (
                            codekey = @codekey
                            OR
							codekey IN 
                            (
                                SELECT codekey
									FROM tblMailTemplates mt
										INNER JOIN tblMailTemplateVariant mtv
											ON mtv.id = mt.variant_id
								WHERE parentCodekey = @codekey
									AND variantType = 1
							)
                        )
                        AND
                        (
                            subject LIKE @placeholder
                            OR
                            body LIKE @placeholder
                        )
                        AND
                        (
                            @languageId IS NULL
                            OR
                            language_id = @languageId
                        )", new { codekey, placeholder = DbUtil.WildcardSearch(placeholder, true, true, true), languageId }, commandTimeout: Database.CommandTimeout) > 0;
            }

            // A stored match ends the check. The resource strings are consulted only when no
            // content row matched.
            if (containedInDB)
            {
                return true;
            }

            //nothing is found in the DB, so we go for resource strings

            var subjectCodekey = $"{codekey}.Subject";
            // Resource keys follow "<codekey>.Subject" and "<codekey>.Body". This fallback covers
            // only the base codekey, not its variants.
            var bodyCodekey = $"{codekey}.Body";


            // With a language, both lookups use that language. Without one, the mandator's plain
            // ResourceString overload is used. Here string.Contains compares ordinally and
            // case-sensitively, while the database match depends on the LIKE pattern and the
            // column collation.
            if (languageId.HasValue)
            {
                return mandator.ResourceString(languageId.Value, subjectCodekey).Contains(placeholder) || mandator.ResourceString(languageId.Value, bodyCodekey).Contains(placeholder);
            }
            else
            {
                return mandator.ResourceString(subjectCodekey).Contains(placeholder) || mandator.ResourceString(bodyCodekey).Contains(placeholder);
            }
        }
        #endregion

        #endregion
    }
}
