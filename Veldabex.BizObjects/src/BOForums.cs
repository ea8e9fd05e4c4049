/*
 * Reads and writes forum data through stored procedures and sends forum e-mail notifications. Each
 * database method builds a list of SqlParameter values, runs one procedure through its own
 * DbAccess instance, releases it in a finally block or a using statement, and returns an id, a
 * flag, a DataTable or a single DataRow. Creating or updating a forum also saves a matching Item
 * through BOItems.SaveItem, and only after the procedure reports 0. The mail methods read the
 * forum row with Select(Guid), build HTML anchor links, and pass per-recipient context objects to
 * ForumMailFactory senders. Mail goes out either at once for one new entry or as a digest built
 * from maps of thread and message ids. Apart from the static logger, no state is kept between
 * calls.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net;
using log4net;
using Veldabex.BizObjects.Exceptions;
using Veldabex.DataAccess;
using Veldabex.Core.Enums;
using Veldabex.Core.Enums.Communication;
using Veldabex.Core.DTO;
using Veldabex.BizObjects.Mail;
using Veldabex.BizObjects.Mail.ContextData;
using Veldabex.Web.UI;
using WELRODOR.Utils;
using WELRODOR.Utils.DateFormatting;



namespace Veldabex.BizObjects
{
    /// <summary>
    /// Static-only business object. Callers chain its methods; for example, a new forum is created
    /// with New and then linked with SetTargetGroups and SetThemes. The reminder senders call back
    /// into Select, SelectThreadMessage_New and the link builders once per recipient or message.
    /// </summary>
    public sealed class BOForums
    {
        #region LOGGING

        /// <summary>
        /// Shared by every method. It receives the StopWatch timing lines and the exceptions caught
        /// while sending each reminder mail.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(BOForums));

        #endregion LOGGING


        /// <summary>
        /// db column names
        /// </summary>
        public static class Columns
        {
            /// <summary>
            /// Column names in the forum row returned by sp_GetForum. SendEMailRemindersNow reads
            /// three of them through these fields. SendEMailRemindersReport indexes the same
            /// columns with literal strings, so renaming a value here does not change that method.
            /// </summary>
            public static string TargetGroups = "targetGroups";
            public static string FirstTwoTargetGroups = "firstTwoTargetGroups";
            public static string Themes = "themes";
            public static string FirstTwoThemes = "firstTwoThemes";
            public static string RecipientsNotifications = "recipientsNotifications";
            public static string DependencyTypeId = "dependencyType_id";
            public static string RemindAdmins = "remind_admins";
        }

        #region ENUM

        /// <summary>
        /// ForumSortOrder
        /// </summary>
        public enum ForumSortOrder
        {
            CREATED_ASC,
            CREATED_DESC,
            TITLE_ASC,
            TITLE_DESC,
            TITLEFORLEARNERS_ASC,
            TITLEFORLEARNERS_DESC,
            CREATEDBY_ASC,
            CREATEDBY_DESC,
            MODIFIEDBY_ASC,
            MODIFIEDBY_DESC,
            MODIFIED_ASC,
            MODIFIED_DESC,
        }

        /// <summary>
        /// Member values follow declaration order, from 0 for Immediately to 3 for JobAt1500.
        /// </summary>
        public enum NotificationSendingTime
        {
            Immediately,
            MidnightJob,
            JobAt1000,
            JobAt1500
        }

        #endregion ENUM
        #region Forum

        #region PUBLIC METHODS

        /// <summary>
        /// New
        /// </summary>
        public static Guid New(Guid mandator_id, Guid parent_id, string title, int language_id,
            string titleForLearners, BODependencies.DependencyTypeId dependencyType_id,
            ForumNotificationInterval notificationInterval,
            string remindReceipients,
            ForumNotificationRecipientType recipientType,
            int? currentUserId
            , string tag = null, bool isLinkGenerated = false)
        {
            // The enums are converted to the primitive form of the other overload. recipientType
            // becomes an int, then a string, and the other overload turns it back into an int with
            // int.Parse. Because that string is never empty, @recipientsNotifications is always
            // sent on this path.
            return New(mandator_id, parent_id, title, language_id, titleForLearners, dependencyType_id,
                (int)notificationInterval,
                remindReceipients, ((int)recipientType).ToString(),
                currentUserId, tag, isLinkGenerated);
        }

        /// <summary>
        /// New
        /// </summary>
        public static Guid New(Guid mandator_id, Guid parent_id, string title, int language_id,
            string titleForLearners, BODependencies.DependencyTypeId dependencyType_id,
            int remindTutorsKind,
            string remindReceipients, string recipientsNotifications,
            int? currentUserId
            , string tag = null, bool isLinkGenerated = false)
        {
            // Optional inputs are not sent as their empty forms. An empty parent Guid, a null
            // recipient string and a missing user id each become a parameter that carries only its
            // SQL type and has no value set, instead of Guid.Empty, an empty string or 0.
            List<SqlParameter> sqlParams = new List<SqlParameter>()
            {
                new SqlParameter("@mandator_id",    mandator_id),
                !parent_id.Equals(Guid.Empty)
                    ? new SqlParameter("@parent_id", parent_id)
                    : new SqlParameter("@parent_id", SqlDbType.UniqueIdentifier),
                new SqlParameter("@dependencyType_id", (int)dependencyType_id),
                new SqlParameter("@remind_admins", remindTutorsKind),
                remindReceipients != null
                    ? new SqlParameter("@remind_receipients", remindReceipients)
                    : new SqlParameter("@remind_receipients", SqlDbType.NVarChar),
                currentUserId.HasValue
                    ? new SqlParameter("@current_user_id", currentUserId)
                    : new SqlParameter("@current_user_id", SqlDbType.Int)
            };
            // Output slot for the new forum's id. It starts as Guid.Empty, and the procedure fills
            // it in. It is read only when the call returns 0.
            SqlParameter paramForum_id = new SqlParameter("@forum_id", Guid.Empty);
            paramForum_id.Direction = ParameterDirection.Output;
            sqlParams.Add(paramForum_id);
            // The notification setting is sent only when one is supplied. int.Parse runs before
            // any DbAccess is created, so a non-numeric string throws FormatException without
            // touching the database.
            if (!string.IsNullOrEmpty(recipientsNotifications))
            {
                sqlParams.Add(new SqlParameter("@recipientsNotifications", int.Parse(recipientsNotifications)));
            }
            DbAccess dbAccess = new DbAccess();
            try
            {
                // A return value of 0 counts as success. Any other value skips the Item save, and
                // the method falls through to return Guid.Empty.
                int res = dbAccess.Execute("sp_CreateForum", sqlParams);
                if (res == 0)
                {
                    Guid forumId = (Guid)paramForum_id.Value;
                    // Every Item field except Id, Title, TitleForLearners, Tag and IsLinkGenerated
                    // is a fixed literal. Update builds the same literal, so a change to one of
                    // these defaults needs the same change there.
                    Item item = new Item() { Id = forumId, ItemTypeId = 4, IsExternal = 0, LearningTypeId = null, LearningContent = null, CertificateId = null, IsAvailableForLearners = 1, IsVisibleInEducationCard = 1, Title = title, TitleForLearners = titleForLearners, Tag = tag, Description = null, EducationTime = 0, CanRescore = 0, CanRescoreAfterExpiration = 0, Override2ndAlertSpanWeeks = 0, OverrideAlertSpanMonths = 0, OverrideInitialMonths = 0, OverrideSpanMonths = 0, RequalificationPeriodType = 0, RequalificationSpanMonths = 0, IsLinkGenerated = isLinkGenerated };
                    // Runs before the finally block closes the connection. If SaveItem throws, the
                    // forum row already exists, and the exception propagates after CloseConnection
                    // without a forum id being returned.
                    BOItems.SaveItem(currentUserId, mandator_id, forumId, item);
                    return forumId;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        /// <summary>
        /// DELETE messages for forum
        /// </summary>
        public static bool DeleteForumPhysical(Guid forum_id)
        {
            // An empty id is rejected with false before any connection is opened.
            if (forum_id.Equals(Guid.Empty))
            {
                return false;
            }

            List<SqlParameter> sqlParams = new List<SqlParameter>()
            {
                new SqlParameter("@forum_id", forum_id),
            };

            bool OK;
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                // Success means the procedure returned 0. The DataSet it fills is not read.
                OK = dbAccess.GetDataSetRows(out dataSet, "sp_DeleteForumPhysical", sqlParams) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return OK;
        }

        /// <summary>
        /// update
        /// </summary>
        public static bool Update(Guid forum_id, Guid mandator_id, string title, int language_id,
            string titleForLearners,
            int remindTutorsKind, string remindReceipients, string recipientsNotifications,
            int? currentUserId,
            string tag = null, bool isLinkGenerated = false)
        {
            // An empty forum id returns false without a database call, the same as in
            // DeleteForumPhysical.
            if (forum_id.Equals(Guid.Empty))
            {
                return false;
            }
            // The procedure receives only the reminder settings, the notification setting and the
            // user. title, titleForLearners, tag and isLinkGenerated reach the database only
            // through the Item saved below.
            List<SqlParameter> sqlParams = new List<SqlParameter>()
            {
                new SqlParameter("@forum_id", forum_id),
                new SqlParameter("@remind_admins", remindTutorsKind),
                remindReceipients != null ? new SqlParameter("@remind_receipients", remindReceipients)
                    : new SqlParameter("@remind_receipients", SqlDbType.NVarChar),
                currentUserId.HasValue ? new SqlParameter("@current_user_id", currentUserId)
                    : new SqlParameter("@current_user_id", SqlDbType.Int)
            };
            // Same rule as in New: added only when non-empty, and parsed with int.Parse, which
            // throws on non-numeric text before the connection is created.
            if (!string.IsNullOrEmpty(recipientsNotifications))
            {
                sqlParams.Add(new SqlParameter("@recipientsNotifications", int.Parse(recipientsNotifications)));
            }

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                // The Item is saved only when sp_ChangeForum returns 0. A failed update leaves the
                // Item untouched and returns false.
                bool OK = dbAccess.GetDataSetRows(out dataSet, "sp_ChangeForum", sqlParams) == 0;
                if (OK)
                {
                    // Must stay in step with the Item literal in New. Both write the same fixed
                    // values for every field that is not passed in.
                    Item item = new Item() { Id = forum_id, ItemTypeId = 4, IsExternal = 0, LearningTypeId = null, LearningContent = null, CertificateId = null, IsAvailableForLearners = 1, IsVisibleInEducationCard = 1, Title = title, TitleForLearners = titleForLearners, Tag = tag, Description = null, EducationTime = 0, CanRescore = 0, CanRescoreAfterExpiration = 0, Override2ndAlertSpanWeeks = 0, OverrideAlertSpanMonths = 0, OverrideInitialMonths = 0, OverrideSpanMonths = 0, RequalificationPeriodType = 0, RequalificationSpanMonths = 0, IsLinkGenerated = isLinkGenerated };
                    BOItems.SaveItem(currentUserId, mandator_id, forum_id, item);
                }
                return OK;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Select
        /// </summary>
        public static DataTable Select(Guid mandator_id, int userId, BODependencies.DependencyTypeId dependencyType_id)
        {
            // Unpaged forum list for one mandator, user and dependency type. A non-zero result
            // throws DatabaseException. A DataSet with no tables returns null instead of an empty
            // table.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@mandator_id", mandator_id));
            sqlParams.Add(new SqlParameter("@intUserCn", userId));
            sqlParams.Add(new SqlParameter("@dependencyType_id", (int)dependencyType_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetForums", sqlParams);
                if (result != 0)
                {
                    throw new Exceptions.DatabaseException("Error reading messages ", "sp_GetForums", result);
                }

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// SelectForums
        /// </summary>
        public static DataTable Select(
            Guid mandator_id,
            AppUser currentUser,
            string search_filter, string search_text,
            BODependencies.DependencyTypeId dependencyType_id,
            ForumSortOrder sortOrder,
            int cursorPos, int? recordsPerPage, ref int maxRecordsInDatabase,
            int language_id, string globalSearch = null
            , int? targetGroupId = null, Guid? themeId = null)
        {
            // Output parameter for the total number of matching rows before paging. It is copied
            // into the ref argument after the procedure runs.
            SqlParameter paramRecordsInDatabase = new SqlParameter("@recordsInDatabase", SqlDbType.Int);
            paramRecordsInDatabase.Direction = ParameterDirection.Output;

            List<SqlParameter> sqlParams = new List<SqlParameter>()
            {
                new SqlParameter("@mandator_id",    mandator_id),
                (dependencyType_id == BODependencies.DependencyTypeId.TargetGroup && !currentUser.HasFunction(Function.HideUnassignedItemsForTGM))
                    ? new SqlParameter("@tgm_user_id", currentUser.UserId)
                    : new SqlParameter("@tgm_user_id", SqlDbType.Int),
                new SqlParameter("@search_filter",  search_filter),
                new SqlParameter("@search_text",    DbUtil.WildcardSearch(search_text)),
                new SqlParameter("@dependencyType_id", (int)dependencyType_id),
                new SqlParameter("@language_id",    language_id),
                new SqlParameter("@sortOrder",      (int)sortOrder),
                new SqlParameter("@cursorPos",      cursorPos),
                new SqlParameter("@globalSearch",   SqlDbType.NVarChar, 255) { Value = DbUtil.WildcardSearch(globalSearch) },
                new SqlParameter("@targetGroupId",  SqlDbType.Int) { Value = targetGroupId },
                new SqlParameter("@themeId",        SqlDbType.UniqueIdentifier) { Value = themeId },
                paramRecordsInDatabase
            };
            // A null page size or -1 leaves @recordsPerPage out of the list entirely. For example,
            // recordsPerPage = 20 adds the parameter, while -1 sends none.
            if (recordsPerPage != null && recordsPerPage != -1)
            {
                sqlParams.Add(new SqlParameter("@recordsPerPage", recordsPerPage));
            }
            // This method releases DbAccess through using rather than a finally block calling
            // CloseConnection.
            using (DbAccess dbAccess = new DbAccess())
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetForumList", sqlParams);
                // Set on every successful call, including one that returns null below, so callers
                // get the count even when no table comes back.
                maxRecordsInDatabase = Convert.ToInt32(paramRecordsInDatabase.Value);

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Selects a forum entity using the specified forum identifier.
        /// </summary>
        /// <param name="forum_id">The forum identifier.</param>
        /// <returns>The <see cref="DataRow" />.</returns>
        public static DataRow Select(Guid forum_id)
        {
            // Looks up a single forum. A non-zero result throws DatabaseException. An empty result
            // set returns null, which the mail and link builders test for before they read any
            // columns.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@forum_id", forum_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetForum", sqlParams);
                if (result != 0)
                {
                    throw new Exceptions.DatabaseException("Error reading forum ", "sp_GetForum", result);
                }

                if (dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                {
                    return dataSet.Tables[0].Rows[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion
        #region TargetGroup
        /// <summary>
        /// ApplyToTargetGroup
        /// </summary>
        public static bool ApplyToTargetGroup(Guid forum_id, int targetGroup_id)
        {
            // Links one target group to the forum. Returns true only when the procedure returns 0.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@forum_id", forum_id));
            sqlParams.Add(new SqlParameter("@targetgroup_id", targetGroup_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                return dbAccess.GetDataSetRows(out dataSet, "sp_ApplyForumToTargetGroup", sqlParams) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// SetTargetGroups
        /// </summary>
        /// <returns></returns>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroup_ids)
        {
            // Replaces the whole set: first clears every target group link with the -1 form of
            // RemoveFromTargetGroup, then assigns the given ids. The result of the clear step is
            // not part of the returned flag, and a null array leaves the forum with no target
            // groups and returns true.
            BOForums.RemoveFromTargetGroup(message_id, -1);
            return SetTargetGroups(message_id, targetGroup_ids, null);
        }

        /// <summary>
        /// SetTargetGroups
        /// </summary>
        /// <returns></returns>
        public static bool SetTargetGroups(Guid message_id, int[] targetGroupAssign_ids, int[] targetGroupRemove_ids)
        {
            // Removals run before assignments. An id that appears in both lists therefore ends up
            // assigned.
            bool OK = true;
            if (targetGroupRemove_ids != null)
            {
                foreach (int targetGroup_id in targetGroupRemove_ids)
                {
                    // `&=` on bool does not short-circuit, so every remaining call still runs
                    // after one fails. The result is false if any single call returned non-zero.
                    OK &= BOForums.RemoveFromTargetGroup(message_id, targetGroup_id);
                }
            }
            if (targetGroupAssign_ids != null)
            {
                foreach (int targetGroup_id in targetGroupAssign_ids)
                {
                    OK &= BOForums.ApplyToTargetGroup(message_id, targetGroup_id);
                }
            }
            return OK;
        }
        /// <summary>
        /// RemoveFromTargetGroup
        /// Removes a Forum from a targetGroup or in case of targetGroup_id == -1 from all TargetGroups
        /// </summary>
        public static bool RemoveFromTargetGroup(Guid forum_id, int targetGroup_id)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@forum_id", forum_id));
            // Any negative id, not only -1, is sent as a typed parameter with no value. That is
            // the form RemoveFromTargetGroup uses to remove all target groups.
            sqlParams.Add(targetGroup_id >= 0 ? new SqlParameter("@targetgroup_id", targetGroup_id)
                : new SqlParameter("@targetgroup_id", SqlDbType.Int));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                return dbAccess.GetDataSetRows(out dataSet, "sp_RemoveForumFromTargetGroup", sqlParams) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion
        #region Theme
        /// <summary>
        /// ApplyToTheme
        /// </summary>
        public static bool ApplyToTheme(Guid forum_id, Guid theme_id)
        {
            // Links one theme to the forum. Returns true when the procedure returns 0.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@forum_id", forum_id));
            sqlParams.Add(new SqlParameter("@theme_id", theme_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                return dbAccess.GetDataSetRows(out dataSet, "sp_ApplyForumToTheme", sqlParams) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// SetThemes
        /// </summary>
        /// <returns></returns>
        public static bool SetThemes(Guid forum_id, Guid[] theme_ids)
        {
            // Clears every theme link first, using the Guid.Empty form of RemoveFromTheme, and
            // ignores that call's result. A null array then returns true with no themes left, and
            // an empty array gives the same outcome through the loop.
            RemoveFromTheme(forum_id, Guid.Empty);
            if (theme_ids == null)
            {
                return true;
            }
            bool OK = true;
            // Each ApplyToTheme call runs even after an earlier one fails, because `&=` evaluates
            // both sides. The returned flag is the AND of all the results.
            foreach (Guid theme_id in theme_ids)
            {
                OK &= ApplyToTheme(forum_id, theme_id);
            }
            return OK;
        }
        /// <summary>
        /// RemoveFromTheme
        /// Removes a Forum from a theme or in case of theme_id == Guid.Empty from all themes
        /// </summary>
        public static bool RemoveFromTheme(Guid forum_id, Guid theme_id)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@forum_id", forum_id));
            // Guid.Empty is sent as a typed UniqueIdentifier with no value. That is the all-themes
            // form SetThemes relies on.
            sqlParams.Add(!theme_id.Equals(Guid.Empty) ? new SqlParameter("@theme_id", theme_id)
                : new SqlParameter("@theme_id", SqlDbType.UniqueIdentifier));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                return dbAccess.GetDataSetRows(out dataSet, "sp_RemoveForumFromTheme", sqlParams) == 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }


        /// <summary>
        /// gets the target groups the forum is assigned to
        /// </summary>
        /// <param name="forum_id"></param>
        /// <param name="getAll">true: all target groups;
        ///                      false: only the assigned target groups</param>
        public static DataTable GetTargetGroups(Guid forum_id, bool getAll, AppUser user)
        {
            // The four parameters are sent in a fixed order. getAll is converted to 1 or 0 for
            // @intGetAllTargetGroups.
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@forum_id", forum_id));
            parameters.Add(new SqlParameter("@mandator_id", user.MandantId));
            parameters.Add(new SqlParameter("@intGetAllTargetGroups", getAll ? 1 : 0));
            // @tgm_user_id carries the user id only when a user is given and lacks
            // HideUnassignedItemsForTGM. Otherwise it is a typed Int parameter with no value.
            parameters.Add((user != null && !user.HasFunction(Function.HideUnassignedItemsForTGM))
                ? new SqlParameter("@tgm_user_id", user.UserId)
                : new SqlParameter("@tgm_user_id", SqlDbType.Int));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                // A non-zero result throws DatabaseException. An empty DataSet returns null rather
                // than an empty table.
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetTargetGroupsForForum", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading target group for messages ",
                        "sp_GetTargetGroupsForForum", result);
                }
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// GetThemes
        /// </summary>
        /// <returns></returns>
        public static DataTable GetThemes(Guid forum_id, Guid mandator_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            // With Guid.Empty the @forum_id parameter is left out of the list altogether rather
            // than sent without a value, so the procedure runs with only @mandator_id.
            if (forum_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@forum_id", forum_id));
            }
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                // Non-zero results throw DatabaseException, and a DataSet without tables yields
                // null.
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetThemesForForum", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading themes for messages ",
                        "sp_GetThemesForForum", result);
                }
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion
        #endregion
        #region ForumThread

        /// <summary>
        /// SelectThreads
        /// </summary>
        public static DataTable SelectThreads(Guid forum_id, int user_id)
        {
            // Uses the GetDataSetRows overload that returns the DataSet directly. No result code
            // is checked here, so the only failure signals are an exception or a null return when
            // no table comes back.
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@forum_id", forum_id));
            parameters.Add(new SqlParameter("@user_id", user_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetForumThreads", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }
        /// <summary>
        /// SelectThreads
        /// </summary>
        public static DataTable SelectThreads_New(Guid forum_id)
        {
            // Same shape as SelectThreads but without a user id. Returns null when there is no
            // table.
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@forum_id", forum_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetForumThreads_New", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }
        #endregion

        #region ForumThreadMessage

        #region SELECT

        /// <summary>
        /// Returns all Threadmessages for a thread_id in a recursive order.
        /// </summary>
        public static DataTable SelectThreadMessages_New(Guid thread_id, bool returnBody, int user_id, int sortOrder)
        {
            // returnBody is sent as 1 or 0, and sortOrder is passed through unchanged as an int. A
            // non-zero result throws DatabaseException before the first table is returned.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@thread_id", thread_id));
            sqlParams.Add(new SqlParameter("@returnBody", returnBody ? 1 : 0));
            sqlParams.Add(new SqlParameter("@user_id", user_id));
            sqlParams.Add(new SqlParameter("@sortOrder", sortOrder));

            DbAccess dbAccess = new DbAccess();
            try
            {

                DataSet threadMessages;
                int result = dbAccess.GetDataSetRows(out threadMessages, "sp_GetForumThreadMessages_New", sqlParams);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_GetForumThreadMessages_New", result);
                }
                return threadMessages.Tables[0];
            }

            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion

        #region NEW

        /// <summary>
        /// Creates a thread together with its first message. Both ids come back through output
        /// parameters.
        /// </summary>
        public static bool NewThread_New(Guid forum_id, int userId, string title, string body, byte[] doc, string docName, out Guid threadId, out Guid messageId)
        {
            // Both out values are set before the early return, so every false result leaves
            // threadId and messageId as Guid.Empty.
            threadId = Guid.Empty;
            messageId = Guid.Empty;
            // Non-positive user ids are rejected before any parameter is built.
            if (userId <= 0)
            {
                return false;
            }
            List<SqlParameter> sqlParams = new List<SqlParameter>()
            {
                new SqlParameter("@forum_id", forum_id),
                new SqlParameter("@intUserCn", userId),
                title != null ? new SqlParameter("@title", title) : new SqlParameter("@title", SqlDbType.NVarChar),
                body != null ? new SqlParameter("@body", body) : new SqlParameter("@body", SqlDbType.NText),
            };
            // Output slot for the new thread id, seeded with Guid.Empty and read only on a 0
            // result.
            SqlParameter paramForumThread_id = new SqlParameter("@thread_id", Guid.Empty);
            paramForumThread_id.Direction = ParameterDirection.Output;
            sqlParams.Add(paramForumThread_id);
            // Size is set to the byte length of the attachment, or 0 when doc is null. In the null
            // case Value is also null, so no attachment bytes are sent.
            SqlParameter paramdoc = new SqlParameter("@doc", SqlDbType.Image);
            paramdoc.Size = doc != null ? doc.Length : 0;
            paramdoc.Value = doc;
            sqlParams.Add(paramdoc);
            // Size is the character count of the name, or 0 for a null name, mirroring the doc
            // parameter above.
            SqlParameter paramdocName = new SqlParameter("@docName", SqlDbType.NVarChar);
            paramdocName.Size = docName != null ? docName.Length : 0;
            paramdocName.Value = docName;
            sqlParams.Add(paramdocName);
            SqlParameter paramMessage_id = new SqlParameter("@message_id", Guid.Empty);
            paramMessage_id.Direction = ParameterDirection.Output;
            sqlParams.Add(paramMessage_id);

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                // Both output ids are copied only when the procedure returns 0. Any other value
                // returns false, and the out arguments keep their Guid.Empty values.
                int res = dbAccess.GetDataSetRows(out dataSet, "sp_CreateForumThread_New", sqlParams);
                if (res == 0)
                {
                    threadId = (Guid)paramForumThread_id.Value;
                    messageId = (Guid)paramMessage_id.Value;
                    return true;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return false;
        }

        /// <summary>
        /// NewForumThreadMessage
        /// </summary>
        public static Guid NewMessage_New(Guid forumThread_id, Guid parent_id, int userId,
            string title, string body, byte[] doc, string docName)
        {
            // An empty thread id or a non-positive user id returns Guid.Empty without a database
            // call.
            if (forumThread_id.Equals(Guid.Empty))
            {
                return Guid.Empty;
            }
            if (userId <= 0)
            {
                return Guid.Empty;
            }
            List<SqlParameter> sqlParams = new List<SqlParameter>()
            {
                new SqlParameter("@forumThread_id", forumThread_id),
                new SqlParameter("@parent_id",      parent_id),
                new SqlParameter("@intUserCn",      userId),
                title != null ? new SqlParameter("@title", title) : new SqlParameter("@title", SqlDbType.NVarChar),
                body != null ? new SqlParameter("@body", body) : new SqlParameter("@body", SqlDbType.NText)
            };
            // Output slot for the new message id. It is read only after a 0 result and otherwise
            // ignored.
            SqlParameter paramMessage_id = new SqlParameter("@message_id", Guid.Empty);
            paramMessage_id.Direction = ParameterDirection.Output;
            sqlParams.Add(paramMessage_id);
            // Same attachment handling as NewThread_New. The size follows the byte count, and a
            // null array gives size 0 with no value.
            SqlParameter paramdoc = new SqlParameter("@doc", SqlDbType.Image);
            paramdoc.Size = doc != null ? doc.Length : 0;
            paramdoc.Value = doc;
            sqlParams.Add(paramdoc);
            SqlParameter paramdocName = new SqlParameter("@docName", SqlDbType.NVarChar);
            paramdocName.Size = docName != null ? docName.Length : 0;
            paramdocName.Value = docName;
            sqlParams.Add(paramdocName);
            sqlParams.Add(new SqlParameter("@intInternalCall", 1)); // true

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int res = dbAccess.GetDataSetRows(out dataSet, "sp_CreateForumThreadMessage_New", sqlParams);
                if (res == 0)
                {
                    return (Guid)paramMessage_id.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        #endregion

        #region UPDATE

        /// <summary>
        /// UpdateForumThreadMessage
        /// </summary>
        public static Guid UpdateForumThreadMessage(Guid message_id,
            string title, string body, int currentUserId)
        {
            // On success the method returns the id it was given. The @message_id parameter here is
            // input-only, so its Value is still message_id after the call. On failure, or for an
            // empty id, it returns Guid.Empty.
            if (message_id.Equals(Guid.Empty))
            {
                return Guid.Empty;
            }
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            SqlParameter paramMessage_id = new SqlParameter("@message_id", message_id);
            sqlParams.Add(paramMessage_id);
            sqlParams.Add(title != null ? new SqlParameter("@title", title) : new SqlParameter("@title", SqlDbType.NVarChar));
            sqlParams.Add(body != null ? new SqlParameter("@body", body) : new SqlParameter("@body", SqlDbType.NText));
            // currentUserId is a plain int here, so it is always sent as a value, unlike the
            // nullable user id in New and Update.
            sqlParams.Add(new SqlParameter("@current_user_id", currentUserId));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int res = dbAccess.GetDataSetRows(out dataSet, "sp_ChangeForumThreadMessage", sqlParams);
                if (res == 0)
                {
                    return (Guid)paramMessage_id.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        #endregion

        #region Messages IsRead

        /// <summary>
        /// SelectThreadMessage_New
        /// </summary>
        public static DataRow SelectThreadMessage_New(Guid message_id, int getDoc)
        {
            // getDoc is passed through as an int. SendEMailReminderReport calls this with 0. A
            // non-zero result throws DatabaseException, and a result with no rows returns null.
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@message_id", message_id));
            parameters.Add(new SqlParameter("@getDoc", getDoc));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet threadMessages;
                int result = dbAccess.GetDataSetRows(out threadMessages, "sp_GetForumThreadMessage_New", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_GetForumThreadMessage_New", result);
                }
                if (threadMessages.Tables[0].Rows.Count > 0)
                {
                    return threadMessages.Tables[0].Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// ForumMsgRead
        /// </summary>
        public static Guid ForumMsgRead(Guid message_id, int user_id)
        {
            // Non-positive user ids return Guid.Empty without marking anything.
            if (user_id <= 0)
            {
                return Guid.Empty;
            }
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            SqlParameter paramMessage_id = new SqlParameter("@message_id", message_id);
            sqlParams.Add(paramMessage_id);
            sqlParams.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int res = dbAccess.GetDataSetRows(out dataSet, "sp_ForumMsgRead", sqlParams);
                if (res == 0)
                {
                    // The parameter is input-only, so a successful call returns the same
                    // message_id that was passed in.
                    return (Guid)paramMessage_id.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        /// <summary>
        /// sp_GetForumThreadMessageCount
        /// </summary>
        /// <param name="forum_id"></param>
        /// <param name="user_id">optional, NULL for counting all</param>
        /// <returns></returns>
        public static DataTable GetForumThreadMessageCount(Guid forum_id, int user_id)
        {
            // user_id is an int and is always sent as a value. A non-zero result throws a plain
            // Exception that names the procedure and the code, and a DataSet without tables
            // returns null.
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@forum_id", forum_id));
            parameters.Add(new SqlParameter("@user_id", user_id));
            // dbAccess starts as null and is created inside try, so the null-conditional close
            // covers a failure inside the DbAccess constructor.
            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();
                DataSet dataSet = null;
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetForumThreadMessageCount", parameters);
                if (result != 0)
                {
                    throw new Exception("sp_GetForumThreadMessageCount returned " + result.ToString());
                }
                if (dataSet.Tables.Count == 0)
                {
                    return null;
                }
                return dataSet.Tables[0];
            }
            finally
            {
                dbAccess?.CloseConnection();
            }
        }

        /// <summary>
        /// MarkTopLevelEntriesRead
        /// </summary>
        public static int MarkTopLevelEntriesRead(int user_id, Guid mandator_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            DbAccess dbAccess = new DbAccess();
            try
            {
                // The scalar result is discarded. The method returns 0 on every path that does not
                // throw.
                dbAccess.ExecuteScalar("sp_ForumMarkTopLevelEntriesRead", parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return 0;
        }

        /// <summary>
        /// IsForumMegRead
        /// </summary>
        public static bool IsForumMegRead(Guid message_id, int user_id)
        {
            bool isRead = false;
            // Unlike most methods here, user id 0 is allowed; only negative ids and an empty
            // message id short-circuit to false.
            if (message_id.Equals(Guid.Empty) || user_id < 0)
            {
                return false;
            }
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@message_id", message_id));
            sqlParams.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                // The scalar is unboxed directly as an int, so the procedure's first column must
                // be an int. A null result leaves isRead false, and any value greater than 0 sets
                // it true.
                object result = dbAccess.ExecuteScalar("sp_IsForumMsgRead", sqlParams);
                //returns 0 or 1
                if (result != null)
                {
                    if ((int)result > 0)
                    {
                        isRead = true;
                    }
                    else
                    {
                        isRead = false;
                    }
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return isRead;
        }
        #endregion

        #region Messages DELETE

        /// <summary>
        /// ForumDeleteMessage
        /// </summary>
        public static Guid ForumDeleteMessage(Guid message_id, int user_id)
        {
            // No argument checks are made. On success the returned id is the input id, because
            // @message_id is input-only. Any non-zero result returns Guid.Empty.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            SqlParameter paramMessage_id = new SqlParameter("@message_id", message_id);
            sqlParams.Add(paramMessage_id);
            sqlParams.Add(new SqlParameter("@user_id", user_id));

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int res = dbAccess.GetDataSetRows(out dataSet, "sp_DeleteForumMessagePhysical", sqlParams);
                if (res == 0)
                {
                    return (Guid)paramMessage_id.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }

        /// <summary>
        /// Calls the plural delete procedure with one message id and no user id. The return value
        /// follows the same rule as ForumDeleteMessage: the input id on 0, Guid.Empty otherwise.
        /// </summary>
        public static Guid ForumDeleteMessages(Guid message_id)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            SqlParameter paramMessage_id = new SqlParameter("@message_id", message_id);
            sqlParams.Add(paramMessage_id);

            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int res = dbAccess.GetDataSetRows(out dataSet, "sp_DeleteForumMessagesPhysical", sqlParams);
                if (res == 0)
                {
                    return (Guid)paramMessage_id.Value;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return Guid.Empty;
        }
        #endregion

        #region Forum read/unread utilities

        /// <summary>
        /// IsNewMessage
        /// </summary>
        /// <param name="user_id"></param>
        /// <returns></returns>
        public static bool IsNewMessage(int user_id)
        {
            // Local seed for the InputOutput parameter below. The procedure overwrites it, and the
            // result is read back from the parameter, not from this variable.
            int messageCount = 0;
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@user_id", System.Data.SqlDbType.Int) { Value = user_id });
            SqlParameter paramMessageCount = new SqlParameter("@messageCount", messageCount);
            // InputOutput, so the value 0 is sent in and the procedure's count comes back in the
            // same parameter.
            paramMessageCount.Direction = ParameterDirection.InputOutput;
            sqlParams.Add(paramMessageCount);

            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();
                DataSet dataSet = null;
                // A non-zero return throws. Otherwise the output count is cast to int, and the
                // method returns true when it is greater than 0, e.g. 3 gives true and 0 gives
                // false.
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_ForumUserIsNewMessage", sqlParams);
                if (result != 0)
                {
                    throw new Exception("sp_ForumUserIsNewMessage returned " + result.ToString());
                }
                return ((int)paramMessageCount.Value) > 0 ? true : false;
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
        /// Mark all messages of all forums as read (user) or sets them to unread (admin)
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="forum_id"></param>
        public static void UpdateMarkAllMsgRead(int user_id, Guid forum_id)
        {
            // Passes the user and the forum to one procedure. A non-zero result throws a plain
            // Exception; otherwise nothing is returned.
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@user_id", user_id));
            sqlParams.Add(new SqlParameter("@forum_id", forum_id));

            DbAccess dbAccess = null;
            try
            {
                // Created inside try, with the null check in finally covering a constructor
                // failure.
                dbAccess = new DbAccess();
                DataSet dataSet = null;
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_ForumUpdateAllMsgReadDate", sqlParams);
                if (result != 0)
                {
                    throw new Exception("sp_ForumUpdateAllMsgReadDate returned " + result.ToString());
                }
            }
            finally
            {
                if (dbAccess != null)
                {
                    dbAccess.CloseConnection();
                }
            }
        }
        #endregion

        #endregion

        #region other

        #region E-Mail Service
        /// <summary>
        /// Only the two info ids "NewForumTop" and "NewForum" cause a database check. Any other id
        /// returns an empty string without a query. For those two, the localized label is returned
        /// only when IsNewMessage finds at least one new message.
        /// </summary>
        public static string GetNewMessageInfoText(string infoId, AppUser appUser)
        {
            string text = string.Empty;
            if (infoId == "NewForumTop" || infoId == "NewForum")
            {
                if (BOForums.IsNewMessage(appUser.UserId))
                {
                    text = appUser.ResourceString("LearnerDesktop.Navigation.Forum.New");
                }
            }
            return text;
        }

        /// <summary>
        /// Digest run for one forum at the hour in currentDate. It first mails the forum's users
        /// when the hour rules allow, then mails the forum's own recipient list if the same
        /// reminder setting and dependency rules pass. The two dictionaries map forum id to thread
        /// ids and thread id to message ids, and SendEMailReminderReport walks them.
        /// </summary>
        public static void SendEMailRemindersReport(Mandator mandator, string baseVeldabexUrl, Guid forumId, Dictionary<Guid, List<Guid>> forumThreadIds, Dictionary<Guid, List<Guid>> threadMessageIds, DateTime currentDate)
        {
            DataRow forumRow = BOForums.Select(forumId);
            if (forumRow is null)
                return;
            // remind_admins and recipientsNotifications are read as text and parsed with
            // int.Parse. Both columns must hold numeric values. dependencyType_id is read through
            // CommonHelper.GetInt and .Value.
            int remindAdmins = int.Parse(forumRow["remind_admins"].ToString());
            int recipientsNotifications = int.Parse(forumRow["recipientsNotifications"].ToString());
            BODependencies.DependencyTypeId forumDepentType = (BODependencies.DependencyTypeId)CommonHelper.GetInt(forumRow["dependencyType_id"]).Value;

            // The forum link is built once here and reused for every recipient. The second link is
            // empty when the mandator has no external base URL.
            string entryLink = BuildForumLink(baseVeldabexUrl, forumId, mandator);
            string entryLink2 = !string.IsNullOrEmpty(mandator.BaseExternalUrl) ? BuildForumLink(mandator.BaseExternalUrl, forumId, mandator) : string.Empty;

            var sw = new StopWatch();
            // The two report hours of the day, compared with currentDate.Hour below.
            const int hour1 = 10;
            const int hour2 = 15;
            // The user pass runs if either flag is true, and the flags are also passed on as
            // sendToDailySubscribedUsers and includeTGMsOrTutors. At hour 12 the first flag is
            // always true. At hour 10 with remind_admins 3, the first flag is false and the second
            // is true. At hour 10 with remind_admins 2, both are false, so no user mail is sent.
            bool communicationTimeAlt1 = currentDate.Hour != hour1 && currentDate.Hour != hour2;
            bool communicationTimeAlt2 = remindAdmins == 2 && currentDate.Hour != hour1 && currentDate.Hour != hour2 || (remindAdmins == 3 && (currentDate.Hour == hour1 || currentDate.Hour == hour2));
            if (communicationTimeAlt1 || communicationTimeAlt2)
            {
                SendEMailRemindersToUsers(mandator, null, baseVeldabexUrl, forumId, remindAdmins, false, recipientsNotifications, entryLink, entryLink2, null, null, null, null, null, null, null, forumThreadIds, threadMessageIds, communicationTimeAlt1, communicationTimeAlt2);
            }

            // Logs the elapsed time of the user pass, whether or not that pass ran.
            sw.EndTick(log, "SendEMailRemindersToUsers(...) - offline (report) took: ", 1000);
            // Check new forum enries
            if (remindAdmins == 0 && (int)forumDepentType == 0)
            {
                return;   // nothing to do
            }

            // remind_admins 2 mails the recipient list only outside hours 10 and 15, and
            // remind_admins 3 only at those hours. For example, at 15:xx a value of 2 returns here
            // and a value of 3 continues.
            if (remindAdmins == 2 && (currentDate.Hour == hour1 || currentDate.Hour == hour2))
            {
                return;
            }
            if (remindAdmins == 3 && currentDate.Hour != hour1 && currentDate.Hour != hour2)
            {
                return;
            }
            // For forums with a dependency type, a recipientsNotifications value of 0 stops the
            // recipient-list mail.
            if ((int)forumDepentType > 0 && recipientsNotifications == 0) { return; }
            // Only remind_admins values above 1 reach the recipient list. A value of 1 passes all
            // the checks above and still sends nothing here.
            if (remindAdmins > 1)
            {
                SendEMailRemindersToForumReceipients(mandator, null, baseVeldabexUrl, forumId, false, forumRow["remind_receipients"].ToString(), entryLink, entryLink2, null, null, null, null, null, null, null, forumThreadIds, threadMessageIds);
                sw.EndTick(log, "SendEMailRemindersToForumReceipients(...) - offline (report) took: ", 1000);
            }
            sw = new StopWatch();
        }

        /// <summary>
        /// Immediate notification for one new entry. The users are always mailed through the
        /// announce path with both user filters on. The forum's recipient list is added only for
        /// the Immediately interval and when the dependency type is 0 or a recipient type is set.
        /// excludeMail keeps the author from being notified.
        /// </summary>
        public static void SendEMailRemindersNow(Mandator mandator, string excludeMail, string baseVeldabexUrl, Guid forumId, Guid threadId, Guid messageId, string entrySubject, string entryText,
                string entryCreator, string authorPhone, string authorMail, DateTime entryCreated)
        {
            DataRow forumRow = BOForums.Select(forumId);
            if (forumRow is null) return;
            // Starts at 0 and stays 0 if the column cannot be parsed. TryParseEnum only overwrites
            // it on success.
            ForumNotificationRecipientType recipientType = 0;
            CommonHelper.TryParseEnum<ForumNotificationRecipientType>(forumRow[Columns.RecipientsNotifications], ref recipientType);
            ForumNotificationInterval remindTitorsKind = CommonHelper.ParseEnum<ForumNotificationInterval>(forumRow[Columns.RemindAdmins], true);
            BODependencies.DependencyTypeId forumDepentType = CommonHelper.ParseEnum<BODependencies.DependencyTypeId>(forumRow[Columns.DependencyTypeId], true);

            string strEntryLink = string.Empty, strEntryLink2 = string.Empty;
            // Internal forum link, always built from baseVeldabexUrl.
            string entryLink = BuildForumLink(baseVeldabexUrl, forumId, mandator);

            string entrySubjectLink = string.Empty;
            // The entry link always uses the internal base URL. The external forum and entry links
            // are built only when the mandator has an external base URL, and both are left empty
            // otherwise.
            if (!string.IsNullOrEmpty(mandator.BaseExternalUrl))
            {
                entrySubjectLink = BuildEntryLink(baseVeldabexUrl, forumId, threadId, messageId,
                    entrySubject, mandator);
                strEntryLink = BuildForumLink(mandator.BaseExternalUrl, forumId, mandator);
                strEntryLink2 = BuildEntryLink(mandator.BaseExternalUrl, forumId, threadId, messageId,
                    entrySubject, mandator);
            }
            else
            {
                entrySubjectLink = BuildEntryLink(baseVeldabexUrl, forumId, threadId, messageId,
                    entrySubject, mandator);
                strEntryLink = string.Empty;
                strEntryLink2 = string.Empty;
            }

            var sw = new StopWatch();
            // Mode 1 and announce true. Both user filters are passed as true, and the entry text,
            // author data and creation time are supplied because the announce path uses them.
            SendEMailRemindersToUsers(mandator, excludeMail, baseVeldabexUrl, forumId, 1, true, (int)recipientType,
                entryLink, strEntryLink, entrySubjectLink, strEntryLink2, entryText, entryCreator, authorPhone, authorMail, entryCreated, null, null, true, true);
            sw.EndTick(log, "SendEMailRemindersToUsers(...) - immediately took: ", 1000);
            // Recipient-list mail goes out only for the Immediately interval.
            if (remindTitorsKind != ForumNotificationInterval.Immediately) { return; }
            // Forums without a dependency type always mail the recipient list; forums with one do
            // so only when a recipient type is set.
            if (((int)forumDepentType == 0) || recipientType != 0)
            {
                sw = new StopWatch();
                SendEMailRemindersToForumReceipients(mandator, excludeMail, baseVeldabexUrl, forumId, true, forumRow["remind_receipients"].ToString(),
                    entryLink, strEntryLink, entrySubjectLink, strEntryLink2, entryText, entryCreator, authorPhone, authorMail, entryCreated, null, null);
            }
            sw.EndTick(log, "SendEMailRemindersToForumReceipients(...) - immediately took: ", 1000);
        }

        public static DataTable SelectForumsThreadsMessages(Guid mandatorId, DateTime? dtStart, DateTime? dtEnd, bool onlyUnsentReminders)
        {
            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@mandantId", mandatorId));
            // Missing start or end dates are sent as typed DateTime parameters with no value, and
            // onlyUnsentReminders goes through as a bool. A non-zero result throws
            // DatabaseException.
            sqlParams.Add(dtStart.HasValue ? new SqlParameter("@startDT", dtStart.Value) : new SqlParameter("@startDT", SqlDbType.DateTime));
            sqlParams.Add(dtEnd.HasValue ? new SqlParameter("@endDT", dtEnd.Value) : new SqlParameter("@endDT", SqlDbType.DateTime));
            sqlParams.Add(new SqlParameter("@onlyUnsentReminders", onlyUnsentReminders));
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetForumsThreadsMessages", sqlParams);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_GetForumsThreadsMessages", result);
                }

                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Builds an HTML anchor to the forum page, with the forum title as its text. It queries
        /// the forum first and returns an empty string if the forum is missing. Example output:
        /// &lt;a
        /// href="{baseUrl}/Desktop.aspx?Room=Forums&amp;subroom=Forum&amp;id={forumId}&amp;mandator_id={mandatorId}&amp;forward=1&amp;navstate=&amp;it=1"&gt;{title}&lt;/a&gt;.
        /// </summary>
        public static string BuildForumLink(string baseUrl, Guid forumId, Mandator mandator)
        {
            var forumRow = Select(forumId);
            if (forumRow is null)
                return string.Empty;
            StringBuilder strBuilder = new StringBuilder(@"<a href=""");
            strBuilder.Append(baseUrl);
            strBuilder.Append(@"/Desktop.aspx?Room=Forums&subroom=Forum");
            // The id and mandator parts are added only for a non-empty forum id and a non-null
            // mandator.
            if (forumId != Guid.Empty)
            {
                strBuilder.Append("&id=" + forumId.ToString());
            }

            if (mandator != null)
            {
                strBuilder.Append("&mandator_id=" + mandator.Id.ToString());
            }
            strBuilder.Append("&forward=1&navstate=&it=1");
            strBuilder.Append(@""">");
            // Only the title is HTML-encoded. The base URL and ids are inserted as they are.
            string strEntrySubjectLink = forumRow["title"].ToString();
            strBuilder.Append(WebUtility.HtmlEncode(strEntrySubjectLink));
            strBuilder.Append("</a>");
            return strBuilder.ToString();
        }

        /// <summary>
        /// Builds an HTML anchor to one entry. Unlike BuildForumLink, it does not check that the
        /// forum exists, and the anchor text is the given subject, HTML-encoded. For a non-empty
        /// message id it issues one root-message lookup through GetParentMessage.
        /// </summary>
        public static string BuildEntryLink(string baseUrl, Guid forumId, Guid threadId, Guid messageId, string subject, Mandator mandator)
        {
            StringBuilder strBuilder = new StringBuilder(@"<a href=""");
            strBuilder.Append(baseUrl);
            string messageIdParam = "id";
            string forumRoom = "Forum";
            // Replaces the default set just above. A non-empty message id gives "ForumThread", and
            // then the forum id goes under the key forum_id instead of id.
            forumRoom = GetForumRoom(messageId);
            if (forumRoom.Equals("ForumThread"))
            {
                messageIdParam = "forum_id";
            }
            strBuilder.Append(@"/Desktop.aspx?Room=Forums&subroom=" + forumRoom);
            if (forumId != Guid.Empty)
            {
                strBuilder.Append("&" + messageIdParam + "=" + forumId.ToString());
            }
            if (threadId != Guid.Empty)
            {
                strBuilder.Append("&thread_id=" + threadId.ToString());
            }
            // message_id carries the thread's root message, falling back to the message itself,
            // while itemSelected carries the message that was posted. For a reply, the link opens
            // the root and selects the reply.
            if (messageId != Guid.Empty)
            {
                strBuilder.Append("&message_id=" + GetParentMessage(messageId));
                strBuilder.Append("&itemSelected=" + messageId.ToString());
            }

            if (mandator != null)
            {
                strBuilder.Append("&mandator_id=" + mandator.Id.ToString());
            }
            strBuilder.Append("&forward=1&navstate=&it=1");
            strBuilder.Append(@""">");
            strBuilder.Append(WebUtility.HtmlEncode(subject));
            strBuilder.Append("</a>");
            return strBuilder.ToString();
        }

        /// <summary>
        /// Produces the same query values as BuildEntryLink, as name-value pairs without the base
        /// URL, room, mandator or anchor markup. The forum key follows the same id/forum_id rule,
        /// and a non-empty message id costs one root-message lookup.
        /// </summary>
        public static Dictionary<string, object> BuildEntryLinkParams(Guid forumId, Guid threadId, Guid messageId)
        {
            Dictionary<string, object> paramsNameValue = new Dictionary<string, object>();
            string forumKey = "id";
            if (GetForumRoom(messageId).Equals("ForumThread"))
            {
                forumKey = "forum_id";
            }
            if (forumId != Guid.Empty)
            {
                paramsNameValue.Add(forumKey, forumId);
            }
            if (threadId != Guid.Empty)
            {
                paramsNameValue.Add("thread_id", threadId);
            }
            if (messageId != Guid.Empty)
            {
                paramsNameValue.Add("message_id", GetParentMessage(messageId));
                paramsNameValue.Add("itemSelected", messageId);
            }
            paramsNameValue.Add("forward", "1");
            paramsNameValue.Add("navstate", "");
            paramsNameValue.Add("it", "1");
            return paramsNameValue;
        }
        /// <summary>
        /// Returns the root message id of the thread that holds messageId, as a string. The lookup
        /// passes Guid.Empty as the thread, so the message id alone identifies the thread. When no
        /// row comes back, or its id is DBNull or empty, the message's own id is returned.
        /// </summary>
        private static string GetParentMessage(Guid messageId)
        {
            DataRow rootRow = BOForums.SelectThreadRootMessage(Guid.Empty, messageId);
            if (rootRow != null && !rootRow["id"].Equals(System.DBNull.Value)
                && !string.IsNullOrEmpty(rootRow["id"].ToString()))
            {
                return rootRow["id"].ToString();
            }
            return messageId.ToString();
        }

        public static DataRow SelectThreadRootMessage(Guid threadId, Guid? messageId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@thread_id", threadId));
            if (messageId.HasValue && messageId.Value != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@message_id", messageId.Value));
            }
            DbAccess dbAccess = new DbAccess();
            try
            {
                DataSet dataSet;
                int result = dbAccess.GetDataSetRows(out dataSet, "sp_GetForumTheadMessageRoot", parameters);
                if (result != 0)
                {
                    throw new DatabaseException("Error reading messages ", "sp_GetForumTheadMessageRoot", result);
                }
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    return dataSet.Tables[0].Rows[0];
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// The choice depends only on whether a message id is present; the id itself is not looked
        /// up.
        /// </summary>
        private static string GetForumRoom(Guid messageId)
        {
            if (messageId != Guid.Empty)
            {
                return "ForumThread";
            }
            return "Forum";
        }

        /// <summary>
        /// Walks the notification user list for one forum. For each user it sends either the
        /// announce mail for one entry or the report digest, choosing the tutor/TGM or plain-user
        /// mail key by role. notificationMode is accepted but not read in this body.
        /// </summary>
        static void SendEMailRemindersToUsers(Mandator mandator, string excludeMail, string baseVeldabexUrl, Guid forumId, int notificationMode, bool isAnnounce,
            int recipientsNotifications, string forumNameLink, string forumNameLink2, string entrySubjectLink, string entrySubjectLink2, string entryText,
            string entryCreator, string authorPhone, string authorMail, DateTime? entryCreated, Dictionary<Guid, List<Guid>> forumThreadIds, Dictionary<Guid, List<Guid>> threadMessageIds,
            bool sendToDailySubscribedUsers, bool includeTGMsOrTutors)
        {
            StopWatch sw = new StopWatch();

            // isReport is the inverse of isAnnounce. A null table ends the method with no mail and
            // no timing log.
            var lookupUsers = GetUsersForForumNotifications(forumId, sendToDailySubscribedUsers, includeTGMsOrTutors, !isAnnounce);
            if (lookupUsers is null)
                return;

            sw.EndTick(log, "Creating lookupUsers took: ", 500);

            sw = new StopWatch();

            // totalUsersCount counts every row, including excluded and skipped ones.
            // sentNotificationsCount counts only the rows that reached a send call.
            int totalUsersCount = 0, sentNotificationsCount = 0;
            foreach (DataRow rUser in lookupUsers.Rows)
            {
                ++totalUsersCount;

                // Plain string equality, so case or spacing differences do not count as a match. A
                // null excludeMail excludes no one.
                if (rUser["email"].ToString().Equals(excludeMail)) continue;

                if (Convert.ToBoolean(rUser["isTGM"]) || Convert.ToBoolean(rUser["isTutor"]))//if true user is a TGM or a Tutor
                {
                    // TGMs are mailed only when recipientsNotifications is 0 or 2. The isTGM test
                    // also applies to a user flagged as both TGM and tutor: with a value of 1,
                    // such a user is skipped, while a tutor who is not a TGM is always mailed.
                    if (Convert.ToBoolean(rUser["isTGM"]) && recipientsNotifications != 0 && recipientsNotifications != 2)
                    {
                        continue;
                    }
                    sentNotificationsCount++;
                    if (isAnnounce)
                    {
                        // The announce path reads entryCreated.Value, so announce callers must
                        // pass a creation time. SendEMailRemindersNow does; the report caller
                        // passes null but only uses the report path.
                        SendEMailReminderNow(mandator, "Lernzentrum.Settings.AdminForumReminder.ANNOUNCE",
                        Convert.ToInt32(rUser["user_id"]),
                        rUser["firstname"].ToString(), rUser["lastname"].ToString(), rUser["email"].ToString(), int.Parse(rUser["language_id"].ToString()), forumNameLink, forumNameLink2, entrySubjectLink, entrySubjectLink2, entryText, entryCreated.Value, entryCreator, authorPhone, authorMail);
                    }
                    else
                    {
                        // The report path builds its own per-message content from the id maps, so
                        // the entry fields passed to this method are not used here.
                        SendEMailReminderReport(mandator, baseVeldabexUrl, "Lernzentrum.Settings.AdminForumReminder.REPORT",
                        Convert.ToInt32(rUser["user_id"]),
                        rUser["firstname"].ToString(), rUser["lastname"].ToString(), rUser["email"].ToString(), int.Parse(rUser["language_id"].ToString()), forumNameLink, forumId, forumThreadIds, threadMessageIds);
                    }

                }
                else
                { // not tutors or tgms
                    // All other users are mailed on every call, with no recipientsNotifications
                    // check. They get the plain-user mail keys instead of the tutor/TGM keys.
                    sentNotificationsCount++;
                    if (isAnnounce)
                    {
                        SendEMailReminderNow(mandator, "Lernzentrum.Settings.ForumReminder.ANNOUNCE",
                        Convert.ToInt32(rUser["user_id"]),
                        rUser["firstname"].ToString(), rUser["lastname"].ToString(), rUser["email"].ToString(), int.Parse(rUser["language_id"].ToString()), forumNameLink, forumNameLink2, entrySubjectLink, entrySubjectLink2, entryText, entryCreated.Value, entryCreator, authorPhone, authorMail);
                    }
                    else
                    {
                        SendEMailReminderReport(mandator, baseVeldabexUrl, "Lernzentrum.Settings.ForumReminder.REPORT",
                        Convert.ToInt32(rUser["user_id"]),
                        rUser["firstname"].ToString(), rUser["lastname"].ToString(), rUser["email"].ToString(), int.Parse(rUser["language_id"].ToString()), forumNameLink, forumId, forumThreadIds, threadMessageIds);
                    }
                }
            }
            sw.EndTick(log, string.Format("Sending to {0} of {1} users took: ", sentNotificationsCount, totalUsersCount), 1000);
        }

        /// <summary>
        /// Mails every address in the forum's semicolon-separated recipient text. These addresses
        /// have no user account, so they are sent with a null user id, empty names and the
        /// mandator's default language, always under the tutor/TGM mail keys.
        /// </summary>
        static void SendEMailRemindersToForumReceipients(Mandator mandator, string excludeMail, string baseVeldabexUrl, Guid forumId, bool isAnnounce,
            string receipients, string forumNameLink, string forumNameLink2, string entrySubjectLink, string entrySubjectLink2, string entryText,
            string entryCreator, string authorPhone, string authorMail, DateTime? entryCreated, Dictionary<Guid, List<Guid>> forumThreadIds, Dictionary<Guid, List<Guid>> threadMessageIds)
        {
            // A null or empty recipient string sends nothing.
            if (string.IsNullOrEmpty(receipients)) return;
            string[] recipients = receipients.Split(';');
            foreach (string email in recipients)
            {
                // The comparison uses the raw split segment, but the address is trimmed before
                // sending. For "a@x; b@x", the second segment " b@x" does not match an excludeMail
                // of "b@x" and is still mailed as "b@x".
                if (email.Equals(excludeMail)) continue;
                if (isAnnounce)
                {

                    SendEMailReminderNow(mandator, "Lernzentrum.Settings.AdminForumReminder.ANNOUNCE", null,
                     "", "", email.Trim(), mandator.DefaultLanguageId, forumNameLink, forumNameLink2, entrySubjectLink, entrySubjectLink2, entryText, entryCreated.Value, entryCreator, authorPhone, authorMail);
                }
                else
                {
                    SendEMailReminderReport(mandator, baseVeldabexUrl, "Lernzentrum.Settings.AdminForumReminder.REPORT", null,
                     "", "", email.Trim(), mandator.DefaultLanguageId, forumNameLink, forumId, forumThreadIds, threadMessageIds);
                }
            }
        }

        /// <summary>
        /// Passes the forum id and the three flags as bool parameters. The procedure decides which
        /// users appear in the list, and the method returns its first table or null.
        /// </summary>
        public static DataTable GetUsersForForumNotifications(Guid forumID, bool includeDailySubscribedUsers,
            bool includeTGMsOrTutors, bool isReport)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> sqlParams = new List<SqlParameter>();
            sqlParams.Add(new SqlParameter("@forum_id", forumID));
            sqlParams.Add(new SqlParameter("@includeDailySubscribedUsers", includeDailySubscribedUsers));
            sqlParams.Add(new SqlParameter("@includeTGMsOrTutors", includeTGMsOrTutors));
            sqlParams.Add(new SqlParameter("@isReport", isReport));

            try
            {
                DataSet dataSet = dbAccess.GetDataSetRows("sp_GetUsersForForumNotifications", sqlParams);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Sends one announce mail. It builds the recipient, the author as the executing user, the
        /// recipient's localization, the forum links and the entry data, then gets a sender for the
        /// mail key from ForumMailFactory.
        /// </summary>
        private static void SendEMailReminderNow(Mandator mandator, string codekey, int? userID, string recFirstname, string recLastname,
            string recEmail, int recLanguageId, string forumNameLink, string forumNameLink2, string entrySubjectLink, string entrySubjectLink2, string entryText, DateTime entryCreated, string entryAuthor, string authorPhone, string authorMail)
        {
            try
            {
                DateTime databaseTime = Veldabex.DataAccess.Database.GetDatabaseTime();
                AffectedUser recipient = new AffectedUser(userID ?? 0, string.Empty, recLastname, recFirstname, recLanguageId, recEmail, null);
                ExecutingUser executingUser = new ExecutingUser(entryAuthor, authorPhone, authorMail, mandator.Id);
                Localization culture = new Localization(recLanguageId, mandator.ResourceString);
                ForumData forum = new ForumData(forumNameLink, forumNameLink2);
                // Line breaks written as "<br/>" become newline characters. The creation date is
                // formatted as a single date with the recipient's short date format, since null is
                // passed as the range end.
                EntryData entry = new EntryData(entrySubjectLink, entrySubjectLink2, entryText.Replace("<br/>", "\n"), DateRangeFormatter.FormatDateRange(entryCreated, null, culture.ShortDateOnlyFormat));
                ForumContext context = new ForumContext(recipient, executingUser, forum, entry, databaseTime, mandator.Id);
                MailRecipient forumRecipient = new MailRecipient { LanguageId = recipient.LanguageId };
                ForumMailFactory forumMailFactory = new ForumMailFactory();
                IMailSender forumMailSender = forumMailFactory.GetMailSender(codekey, context);
                forumMailSender.SendEmail(forumRecipient, logo: null, userId: userID);
            }
            catch (Exception ex)
            {
                log.Info(string.Format("BOForums.SendEMailReminderNow Mandator:{0}, RecipientName:{1}, RecipientEmail:{2},Exception Info:{3} ",
                    mandator, recFirstname + " " + recLastname, recEmail, ex.Message + ex.StackTrace));
            }
        }

        /// <summary>
        /// Builds one digest mail. Each message id listed for the forum is rendered through the
        /// SUBREPORT variant of the mail key, the rendered bodies are joined, and one REPORT mail
        /// carries the joined text.
        /// </summary>
        private static void SendEMailReminderReport(Mandator mandator, string baseVeldabexUrl, string codekey, int? userID,
            string recFirstname, string recLastname, string recEmail, int recLanguageId, string forumNameLink,
            Guid forumId, Dictionary<Guid, List<Guid>> forumThreadIds, Dictionary<Guid, List<Guid>> threadMessageIds)
        {
            StringBuilder subReportList = new StringBuilder();
            // The sub-report key is derived from the report key, e.g.
            // "Lernzentrum.Settings.ForumReminder.REPORT" becomes
            // "Lernzentrum.Settings.ForumReminder.SUBREPORT".
            string subReportCodeKey = codekey.Replace(".REPORT", ".SUBREPORT");
            // The indexers require forumId in forumThreadIds and every listed thread id in
            // threadMessageIds. A missing key throws KeyNotFoundException, and because this loop
            // sits outside the try block below, that exception reaches the caller.
            foreach (Guid threadId in forumThreadIds[forumId])
            {
                foreach (Guid messageId in threadMessageIds[threadId])
                {
                    // Loads the message without its document (getDoc 0). A message that no longer
                    // exists is skipped without a line in the digest.
                    DataRow drMessage = BOForums.SelectThreadMessage_New(messageId, 0);
                    if (drMessage == null) continue;

                    string title = string.Empty;
                    if (!drMessage["title"].Equals(System.DBNull.Value))
                    {
                        title = drMessage["title"].ToString();
                        // A title or body that is only "&nbsp;" is treated as empty.
                        if (title.Equals("&nbsp;"))
                        {
                            title = string.Empty;
                        }
                    }
                    // The name is assembled from surname, then lastname. For example, "A" and "B"
                    // give "A B", and a missing surname with lastname "B" gives " B".
                    string author = string.Empty;
                    if (!drMessage["surname"].Equals(System.DBNull.Value))
                    {
                        author = drMessage["surname"].ToString();
                    }
                    if (!drMessage["lastname"].Equals(System.DBNull.Value))
                    {
                        author = string.Format("{0} {1}", author, drMessage["lastname"].ToString());
                    }
                    string body = string.Empty;
                    if (!drMessage["body"].Equals(System.DBNull.Value))
                    {
                        body = string.Format("{0}", drMessage["body"].ToString());
                        // Same rule as for the title above.
                        if (body.Equals("&nbsp;"))
                        {
                            body = string.Empty;
                        }
                    }

                    // DateTime.MinValue stands in when created is DBNull, and it is then formatted
                    // like any other date.
                    DateTime created = DateTime.MinValue;
                    if (!drMessage["created"].Equals(System.DBNull.Value))
                    {
                        created = (DateTime)drMessage["created"];
                    }

                    // New messages have additional columns and a different stored procedure call 
                    // (but are backwards compatible):
                    string authorPhone = string.Empty;
                    string authorMail = string.Empty;
                    if ((drMessage.Table.Columns.Contains("authorphone")) && (drMessage["authorphone"] != DBNull.Value))
                    {
                        authorPhone = drMessage["authorphone"].ToString();
                    }
                    if ((drMessage.Table.Columns.Contains("authormail")) && (drMessage["authormail"] != DBNull.Value))
                    {
                        authorMail = drMessage["authormail"].ToString();
                    }
                    // The recipient and author objects are rebuilt for every message, because each
                    // sub-report entry has its own author.
                    AffectedUser recipient = new AffectedUser(userID ?? 0, string.Empty, recLastname, recFirstname, recLanguageId, recEmail, null);
                    ExecutingUser executingUser = new ExecutingUser(author, authorPhone, authorMail, mandator.Id);
                    // Each message pays for several procedure calls: the message select, the forum
                    // select inside BuildForumLink, and one root-message lookup in each of the two
                    // BuildEntryLink calls. That is at least four per message.
                    ForumData forum = new ForumData(forumNameLink, BuildForumLink(mandator.BaseExternalUrl, forumId, mandator));
                    Localization culture = new Localization(recLanguageId, mandator.ResourceString);
                    EntryData entry = new EntryData(BuildEntryLink(baseVeldabexUrl, forumId, threadId, messageId, title, mandator),
                                                    BuildEntryLink(mandator.BaseExternalUrl, forumId, threadId, messageId, title, mandator),
                                                    body.Replace("<br/>", "\n"),
                                                    DateRangeFormatter.FormatDateRange(created, null, culture.ShortDateOnlyFormat));
                    ForumContext singleMessageContext = new ForumContext(recipient, executingUser, forum, entry, Veldabex.DataAccess.Database.GetDatabaseTime(), mandator.Id);
                    MailRecipient forumRecipient = new MailRecipient { LanguageId = recipient.LanguageId, UserId = userID ?? 0 };
                    ForumMailFactory forumMailFactory = new ForumMailFactory();
                    IMailSender subReportMailSender = forumMailFactory.GetMailSender(subReportCodeKey, singleMessageContext);
                    // The sender must also implement IMailContentReader. This call only renders
                    // the body for the digest and sends nothing, and each rendered body is
                    // followed by two newlines.
                    string subReportMessage = ((IMailContentReader)subReportMailSender).GetMailMessageBody(forumRecipient);
                    subReportList.Append(subReportMessage + "\n\n");
                }
            }

            // Only the final send is guarded. Failures here are logged at Error level, while
            // SendEMailReminderNow logs its failures at Info.
            try
            {
                DateTime databaseTime = Veldabex.DataAccess.Database.GetDatabaseTime();
                AffectedUser recipient = new AffectedUser(userID ?? 0, string.Empty, recLastname, recFirstname, recLanguageId, recEmail, null);
                // The outer mail has no single author and no forum links. Its entry carries only
                // the current database date, and the joined sub-reports are passed as the extra
                // ForumContext argument.
                ExecutingUser executingUser = new ExecutingUser(mandator.Id);
                Localization culture = new Localization(recLanguageId, mandator.ResourceString);
                EntryData entry = new EntryData(DateRangeFormatter.FormatDateRange(Veldabex.DataAccess.Database.GetDatabaseTime(), null, culture.ShortDateOnlyFormat));
                ForumContext context = new ForumContext(recipient, executingUser, new ForumData(), entry, databaseTime,
                    mandator.Id, subReportList.ToString());
                MailRecipient forumRecipient = new MailRecipient { LanguageId = recipient.LanguageId, UserId = userID ?? 0 };
                ForumMailFactory forumMailFactory = new ForumMailFactory();
                IMailSender forumMailSender = forumMailFactory.GetMailSender(codekey, context);
                forumMailSender.SendEmail(forumRecipient, logo: null, userId: userID);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("BOForums.SendEMailReminderReport Mandator:{0}, RecipientName:{1}, RecipientEmail:{2},Exception Info:{3} ",
                    mandator, recFirstname + " " + recLastname, recEmail, ex.Message + ex.StackTrace));
            }
        }

        public static DataTable SelectLatestMessages(int user_id, Guid mandator_id, int maxCount)
        {
            // Returns the first table from sp_GetLatestForumMessages, capped by maxCount, or null
            // when there is none. No result code is checked.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@maxCount", maxCount));
            try
            {
                DataSet dataSet = null;
                dataSet = dbAccess.GetDataSetRows("sp_GetLatestForumMessages", parameters);
                if (dataSet != null && dataSet.Tables.Count > 0)
                {
                    return dataSet.Tables[0];
                }
                return null;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion
        #region Mobile Communication
        /// <summary>
        /// A null target group is sent as a typed Int parameter with no value. The method returns
        /// the first table, or null when the DataSet has no tables.
        /// </summary>
        public static DataTable GetForumsForUser(int user_id, Guid mandator_id, int? targetGroup_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            string procName = "dbo.sp_ForumGetForumsForUser";
            try
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
                parameters.Add(new SqlParameter("@mandator_id", mandator_id));
                if (targetGroup_id.HasValue)
                {
                    parameters.Add(new SqlParameter("@targetGroup_id", targetGroup_id.Value));
                }
                else
                {
                    parameters.Add(new SqlParameter("@targetGroup_id", SqlDbType.Int));
                }
                var dataSet = dbAccess.GetDataSetRows(procName, parameters);
                if (dataSet.Tables.Count < 1)
                {
                    return null;
                }
                return dataSet.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Calls the same procedure as IsNewMessage, but through Execute, and reads the output back
        /// with GetOutParam. It returns the count itself instead of a flag. A non-zero result
        /// throws a plain Exception that names the procedure and the user.
        /// </summary>
        public static int GetNewMessageCountForUser(int user_id)
        {
            DbAccess dbAccess = new DbAccess();
            int messageCount = 0;
            string procName = "dbo.sp_ForumUserIsNewMessage";
            try
            {
                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@user_id", user_id));
                SqlParameter paramMessageId = new SqlParameter("@messageCount", messageCount);
                paramMessageId.Direction = ParameterDirection.InputOutput;
                parameters.Add(paramMessageId);
                int result = dbAccess.Execute(procName, parameters);
                if (result != 0)
                {
                    throw new Exception(String.Format("Error in dbAccess - Procedure invoked: {0} for user {1}", procName, user_id));
                }
                messageCount = (int)dbAccess.GetOutParam("@messageCount");
                return messageCount;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the value of Execute as is. Unlike elsewhere in this class, that number is
        /// treated as the result rather than checked against 0.
        /// </summary>
        public static int CalculateTotalAttchmentsSizeForForum(Guid forum_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@forum_id", forum_id));
            string procName = "sp_ForumCalculateTotalAttachmentSize";
            try
            {
                return dbAccess.Execute(procName, parameters);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        public static DataTable GetLatestForumPosts(int user_id, Guid mandator_id, int records)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            string procName = "sp_GetLatestForumPostings";
            try
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
                parameters.Add(new SqlParameter("@mandator_id", mandator_id));
                parameters.Add(new SqlParameter("@maxRecords", records));
                var dataSet = dbAccess.GetDataSetRows(procName, parameters);
                if (dataSet.Tables.Count < 1)
                {
                    return null;
                }
                return dataSet.Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Resolves a root node id from an item id given as a string. A Guid is returned only when
        /// the first table has exactly one row; zero rows or several rows give Guid.Empty. new Guid
        /// throws FormatException if the id column is not Guid text.
        /// </summary>
        public static Guid GetForumRootNode(string item_id, Guid mandator_id)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@item_id", item_id));
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            try
            {
                var dataSet = dbAccess.GetDataSetRows("sp_GetForumRootNode", parameters);
                if (dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count == 1)
                {
                    return new Guid(dataSet.Tables[0].Rows[0]["id"].ToString());
                }
                return Guid.Empty;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Both parameters are typed explicitly. Any non-zero value from Execute is read as
        /// blocked, and 0 as not blocked.
        /// </summary>
        public static bool IsBlockedForUser(int userId, Guid itemId)
        {
            DbAccess dbAccess = new DbAccess();
            try
            {
                List<SqlParameter> parameters = new List<SqlParameter>()
                {
                    new SqlParameter("@user_id", SqlDbType.Int){Value = userId},
                    new SqlParameter("@item_id", SqlDbType.UniqueIdentifier){Value = itemId}
                };

                return dbAccess.Execute("fn_IsForumBlockedForUser", parameters) != 0;
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion
        #endregion
    }
}
