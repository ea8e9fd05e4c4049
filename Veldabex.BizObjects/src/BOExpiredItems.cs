/*
 * Wraps stored-procedure calls about expiring and recertifiable user items. Most methods follow
 * one pattern: build a list of SqlParameter values, open a DbAccess, run one named procedure, and
 * return its first table, its first row or nothing, closing the connection afterwards. Optional
 * filters are added to the list only when a value is given, so the procedure never sees them
 * otherwise. The voluntary-override check is a chain. TriggerForVoluntaryOverride reads one row
 * through GetModuleItemExpiration and turns it into four flags. GetOverrideTriggerForItemState
 * maps those flags to a trigger, and IsReadyForVoluntaryOverride tests that trigger's bits. The
 * only shared state is the two static loggers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Serialization;
using log4net;
using Veldabex.DataAccess;
using Veldabex.Core.Enums;
using Veldabex.BizObjects.Configuration;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Linq;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// 
    /// Provides information about target groupss with expiring items
    /// </summary>
    public class BOExpiredItems
    {
        /// <summary>
        /// General logger; among the methods here, only TriggerForVoluntaryOverride uses it, to
        /// record a failed expiration lookup before falling back to None.
        /// </summary>
        [IgnoreDataMember]
        static private ILog Log = LogManager.GetLogger(typeof(BOExpiredItems));
        /// <summary>
        /// Named logger that ExpireModuleItem writes its full argument list to on every call,
        /// before any database work starts.
        /// </summary>
        [IgnoreDataMember]
        static private ILog bugLog = LogManager.GetLogger("Bug22406.BOExpiredItems");

        #region GetTargetGroupsWithExpiredItems
        /// <summary>
        /// Returns the first table of sp_GetTargetGroupsWithExpiredItems for a mandator, optionally
        /// narrowed to one item type and to the groups visible to a given user.
        /// </summary>
        public static DataTable GetTargetGroupsWithExpiredItems(Guid mandator_id, ItemType? moduleItemType, AppUser user)
        {
            // DbAccess is created outside the try, so a failing constructor leaves nothing for the
            // finally block to close.
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();
            listParameter.Add(new SqlParameter("@mandator_id", mandator_id));
            // The item type is sent as its integer value, and only when one is given.
            if (moduleItemType.HasValue)
            {
                listParameter.Add(new SqlParameter("@moduleItemType", (int)moduleItemType));
            }
            // Only a non-null user who lacks SysAdminFunctions sends their id. For a system
            // administrator or a null user, @tgm_user_id is left out entirely.
            if (user != null && !user.HasFunction(Function.SysAdminFunctions))
            {
                listParameter.Add(new SqlParameter("@tgm_user_id", user.UserId));
            }

            try
            {
                // Tables[0] assumes the procedure returns at least one result set; the connection
                // is closed in finally whether this returns or throws.
                return dbAccess.GetDataSetRows("sp_GetTargetGroupsWithExpiredItems", listParameter).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

        }

        #endregion

        #region GetUsersWithExpiredItemsForTargetGroup

        [Serializable]
        public enum UserSortSpec
        {
            undef = -1,
            LastNameAsc = 0,
            LastNameDesc = 1,
            FirstNameAsc = 2,
            FirstNameDesc = 3,
            LoginNameAsc = 4,
            LoginNameDesc = 5,
            ExpirationDateAsc = 6,
            ExpirationDateDesc = 7,
            DivisionAsc = 8,
            DivisionDesc = 9,
            OfficeAsc = 10,
            OfficeDesc = 11
        }
        
        /// <summary>
        /// Lists users with expiring items across the given target groups and org units, in the
        /// order chosen by sortSpec.
        /// </summary>
        public static DataTable GetUsersWithExpiredItemsForTargetGroup(int current_user_id, 
            Guid mandator_id, 
            List<int> targetGroupIds, 
            List<Guid> orgUnitIds, 
            bool includeOnlyOULeafManagers, 
            bool isAuthorizedForAllTgsContent,
            ItemType? moduleItemType, 
            UserSortSpec sortSpec)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();
            // The caller's id is typed explicitly as Int rather than left for SqlParameter to
            // infer from the boxed value.
            listParameter.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
            listParameter.Add(new SqlParameter("@mandator_id", mandator_id));
            if (moduleItemType.HasValue)
            {
                listParameter.Add(new SqlParameter("@moduleItemType", (int)moduleItemType));
            }

            listParameter.Add(new SqlParameter("@sortSpec", (int)sortSpec));
            // The id lists go through DbUtil.Param instead of a plain SqlParameter constructor,
            // unlike the scalar values around them.
            listParameter.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            listParameter.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            // The flag is sent under the name @childManagersOnly, which differs from the C#
            // parameter name includeOnlyOULeafManagers.
            listParameter.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            listParameter.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));

            try
            {
                return dbAccess.GetDataSetRows("sp_GetUsersWithExpiredItemsForTargetGroup", listParameter).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region GetExpiredItemsForUserAndTargetGroup
        /// <summary>
        /// Returns the expiring items of one user, optionally limited to one target group and one
        /// item type.
        /// </summary>
        public static DataTable GetExpiredItemsForUserAndTargetGroup(Guid mandator_id, int user_id, int? targetGroup_id,
            ItemType? moduleItemType)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();
            listParameter.Add(new SqlParameter("@mandator_id", mandator_id));
            listParameter.Add(new SqlParameter("@user_id", user_id));

            if (moduleItemType.HasValue)
            {
                listParameter.Add(new SqlParameter("@moduleItemType", (int)moduleItemType));
            }

            // A null target group id leaves @targetGroup_id out of the call; otherwise its
            // unwrapped value is sent.
            if (targetGroup_id != null)
            {
                listParameter.Add(new SqlParameter("@targetGroup_id", targetGroup_id.Value));
            }

            try
            {
                return dbAccess.GetDataSetRows("sp_GetExpiredItemsForUserAndTargetGroup", listParameter).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        #endregion

        #region GetExpiredItemStats
        /// <summary>
        /// Returns the statistics table of sp_GetExpiredItemStats for a mandator, optionally for a
        /// single item type.
        /// </summary>
        public static DataTable GetExpiredItemStats(Guid mandator_id, ItemType? moduleItemType)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();
            listParameter.Add(new SqlParameter("@mandator_id", mandator_id));

            if (moduleItemType.HasValue)
            {
                listParameter.Add(new SqlParameter("@moduleItemType", (int)moduleItemType));
            }

            try
            {
                return dbAccess.GetDataSetRows("sp_GetExpiredItemStats", listParameter).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

        }
        #endregion

        #region UpdateActivateReadyForNewScore
        /// <summary>
        /// Runs sp_StatsActivateReadyForNewScore for one user and item and returns nothing.
        /// </summary>
        public static void ActivateReadyForNewScore(int userID, Guid moduleItem_id)
        {
            // Starts as null and is assigned inside the try, so the finally block must check for
            // null in case the constructor threw.
            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();

                List<SqlParameter> listParameter = new List<SqlParameter>();
                listParameter.Add(new SqlParameter("@user_id", userID));
                listParameter.Add(new SqlParameter("@moduleItem_id", moduleItem_id));

                dbAccess.Execute("sp_StatsActivateReadyForNewScore", listParameter);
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

        #region ExpiredModuleItem
        [Serializable]
        public enum ExpirationAction
        {
            ResetExpirations = -1,
            Expire = 1,
            SendFinalAlert = 1 << 1,
            SendAlert = 1 << 2,
            CalendarYearlyReset = 1 << 3,
            CalendarYearlyBegin = 1 << 4,
            ResetStatus = 100,
        }

        /// <summary>
        /// Applies one expiration action to a user's item through sp_StatsExpireModuleItem,
        /// recording who caused it and why. expirationDate defaults to null.
        /// </summary>
        public static void ExpireModuleItem(int userID, Guid moduleItemID, ExpirationAction expirationType, bool isVoluntary, int createdBy_userId, CreatedReason createdReason_id, DateTime? expirationDate = null)
        {
            // A missing expirationDate is written to the log as the text <null>, and
            // createdReason_id is logged as its integer.
            bugLog.InfoFormat("called ExpireModuleItem(userID = '{0}', moduleItemId = '{1}', expirationType = '{2}', isVoluntary = '{3}', createdReason_id = '{4}', expirationDate = '{5}'", userID, moduleItemID, expirationType, isVoluntary, (int)createdReason_id, (expirationDate == null ? "<null>" : expirationDate.ToString()));

            List<SqlParameter> listParameter = new List<SqlParameter>();
            listParameter.Add(new SqlParameter("@user_id", userID));
            listParameter.Add(new SqlParameter("@createdBy_user_id", createdBy_userId));
            listParameter.Add(new SqlParameter("@item_id", moduleItemID));
            listParameter.Add(new SqlParameter("@expirationType", (int)expirationType));
            // The voluntary flag is sent as the integer 1 or 0, not as a bool.
            listParameter.Add(new SqlParameter("@isVoluntary", isVoluntary ? 1 : 0));
            listParameter.Add(new SqlParameter("@createdReason_id", (int)createdReason_id));
            // @date is typed DateTime explicitly, so the parameter keeps its type even when
            // expirationDate holds no value.
            listParameter.Add(new SqlParameter("@date", SqlDbType.DateTime) { Value = expirationDate });

            // This method releases DbAccess through using rather than an explicit CloseConnection,
            // which relies on DbAccess being disposable.
            using (DbAccess dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_StatsExpireModuleItem", listParameter);
            }
        }
        #endregion ExpiredModuleItem

        /// <summary>
        /// This methode reads the expiration data (expirationDate, scheduledExpirationDate and status) from the database
        /// </summary>
        /// <param name="user_id">ID of the user whose expiration data we need to check</param>
        /// <param name="item_id">ID of the item we need to check</param>
        /// <returns>DataRow with the expiration data</returns>
        public static DataRow GetModuleItemExpiration(int user_id, Guid item_id)
        {
            // Both ids are always sent; there are no optional filters here.
            List<SqlParameter> listParameter = new List<SqlParameter>
            {
                new SqlParameter("@user_id", user_id),
                new SqlParameter("@item_id", item_id)
            };

            using (DbAccess dbAccess = new DbAccess())
            {
                // Takes Rows[0] of the first table directly. An empty result therefore throws here
                // instead of returning null, and TriggerForVoluntaryOverride depends on that to
                // fall back to None.
                DataRow rowItemExpiration = dbAccess.GetDataSetRows("sp_StatsGetModuleItemExpiration", listParameter).Tables[0].Rows[0];

                return rowItemExpiration;
            }
        }

        /// <summary>
        /// Works out which voluntary-override trigger applies to a user's item from its stored
        /// expiration state.
        /// </summary>
        public static VoluntaryOverrideTrigger TriggerForVoluntaryOverride(int userId, Guid itemId)
        {
            DataRow rowItemExpiration;
            // Any failure in the lookup, including an empty result, is logged and mapped to None,
            // so callers never see the exception.
            try
            {
                rowItemExpiration = GetModuleItemExpiration(userId, itemId);
            }
            catch (Exception ex)
            {
                Log.Error("Unhandled exception when checking if ready for voluntary override", ex);

                return VoluntaryOverrideTrigger.None;
            }

            // The status column is compared with Passed; the third argument, NotPassed, is the
            // fallback handed to GetColumnValue.
            bool isPassed = DbUtil.GetColumnValue(rowItemExpiration, "status", (int)StatusType.NotPassed) == (int)StatusType.Passed;
            // Each date column counts as set only if the result set contains it and the value is
            // not null. A procedure that omits a column makes that flag false instead of throwing.
            bool isStatusOverridden = rowItemExpiration.Table.Columns.Contains("overrideDate") && !rowItemExpiration.IsNull("overrideDate");
            bool isOverrideAlertSent = rowItemExpiration.Table.Columns.Contains("overrideAlertSentDate") && !rowItemExpiration.IsNull("overrideAlertSentDate");
            bool isReadyForNewCreditPoints = rowItemExpiration.Table.Columns.Contains("readyForNewCreditPointsDate") && !rowItemExpiration.IsNull("readyForNewCreditPointsDate");

            return GetOverrideTriggerForItemState(isPassed, isStatusOverridden, isOverrideAlertSent, isReadyForNewCreditPoints);
        }

        /// <summary>
        /// Pure mapping with no database access. Nothing is triggered unless the item is passed and
        /// its status is not overridden. Example: passed, not overridden, alert sent, not ready
        /// gives OverrideEmailInPast. Passed and overridden gives None whatever the other two flags
        /// are.
        /// </summary>
        public static VoluntaryOverrideTrigger GetOverrideTriggerForItemState(bool isPassed, bool isStatusOverridden, bool isOverrideAlertSent, bool isReadyForNewCreditPoints)
        {
            if (isPassed && !isStatusOverridden)
            {
                // The combined case must be tested first; otherwise the single-flag checks below
                // would claim it.
                if (isOverrideAlertSent && isReadyForNewCreditPoints)
                {
                    return VoluntaryOverrideTrigger.OverrideEmailInPast_And_ReadyForNewScore;
                }

                if (isOverrideAlertSent)
                {
                    return VoluntaryOverrideTrigger.OverrideEmailInPast;
                }

                if (isReadyForNewCreditPoints)
                {
                    return VoluntaryOverrideTrigger.ReadyForNewScore;
                }
            }

            return VoluntaryOverrideTrigger.None;
        }

        /// <summary>
        /// Convenience overload that discards the trigger and keeps only the yes/no answer.
        /// </summary>
        public static bool IsReadyForVoluntaryOverride(int user_id, Guid item_id)
        {
            VoluntaryOverrideTrigger temp;
            return IsReadyForVoluntaryOverride(user_id, item_id, out temp);
        }

        /// <summary>
        /// Returns the trigger through the out parameter along with the answer, so callers can tell
        /// which condition fired.
        /// </summary>
        public static bool IsReadyForVoluntaryOverride(int user_id, Guid item_id, out VoluntaryOverrideTrigger trigger)
        {
            trigger = TriggerForVoluntaryOverride(user_id, item_id);

            // True when the trigger shares any bit with OverrideEmailInPast or ReadyForNewScore.
            // Whether the combined trigger passes depends on how the VoluntaryOverrideTrigger
            // values are numbered.
            return (trigger & (VoluntaryOverrideTrigger.OverrideEmailInPast | VoluntaryOverrideTrigger.ReadyForNewScore)) > 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="user_id">ID of the user whose items we need to check</param>
        /// <returns>List with all items that need to be recertified</returns>
        public static DataTable GetItemsForExpiration(Mandator mandator, Guid? moduleItem_id, int? user_id)
        {
            DbAccess dbAccess = null;

            try
            {
                dbAccess = new DbAccess();

                List<SqlParameter> listParameter = new List<SqlParameter>();
                listParameter.Add(new SqlParameter("@mandator_id", mandator.Id));

                if (moduleItem_id != null)
                {
                    listParameter.Add(new SqlParameter("@moduleItem_id", moduleItem_id.Value));
                }

                if (user_id != null)
                {
                    listParameter.Add(new SqlParameter("@user_id", user_id.Value));
                }

                return dbAccess.GetDataSetRows("sp_StatsHandleModuleItemExpiration", listParameter).Tables[0];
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
        /// Fetches the users' items due for requalification through
        /// sp_JobGetUsersItemsForRequalification.
        /// </summary>
        public static DataTable GetUsersItemsForReQualification(Guid? mandatorId, DateTime? runtime)
        {
            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();

                List<SqlParameter> listParameter = new List<SqlParameter>();
                // Unlike the filters elsewhere, both parameters are always added, even when their
                // nullable arguments hold no value.
                listParameter.Add(new SqlParameter("@mandator_id", mandatorId));
                listParameter.Add(new SqlParameter("@runtime", runtime));

                return dbAccess.GetDataSetRows("sp_JobGetUsersItemsForRequalification", listParameter).Tables[0];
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
        /// 
        /// </summary>
        /// <returns>List with all items that need to be recertified</returns>
        public static DataTable GetUsersItemsForReCertification(Guid? mandatorId, DateTime? runtime)
        {
            DbAccess dbAccess = null;
            try
            {
                dbAccess = new DbAccess();

                List<SqlParameter> listParameter = new List<SqlParameter>();
                listParameter.Add(new SqlParameter("@mandator_id", mandatorId));
                listParameter.Add(new SqlParameter("@runtime", runtime));

                return dbAccess.GetDataSetRows("sp_JobGetUsersItemsForRecertification", listParameter).Tables[0];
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
        /// Range version of GetItemsForExpiration. It takes a mandator and the bounds of a user id
        /// range, both passed as given, so large user sets can be processed in slices.
        /// </summary>
        public static DataTable GetItemsForExpirationRange(Mandator mandator, int userStart_id, int userEnd_id)
        {
            DbAccess dbAccess = null;

            try
            {
                dbAccess = new DbAccess();

                List<SqlParameter> listParameter = new List<SqlParameter>();
                listParameter.Add(new SqlParameter("@mandator_id", mandator.Id));
                listParameter.Add(new SqlParameter("@userStart_id", userStart_id));
                listParameter.Add(new SqlParameter("@userEnd_id", userEnd_id));

                return dbAccess.GetDataSetRows("sp_StatsHandleModuleItemExpirationRange", listParameter).Tables[0];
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
        /// 
        /// </summary>
        /// <param name="user_id">ID of the user whose item we need to search</param>
        /// <param name="item_id">ID of the item we need the dates</param>
        /// <returns></returns>
        public static DataRow GetItemPassedDates(int user_id, Guid item_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();
            listParameter.Add(new SqlParameter("@user_id", user_id));
            listParameter.Add(new SqlParameter("@item_id", item_id));

            try
            {
                DataTable dt = dbAccess.GetDataSetRows("sp_GetItemPassedDates", listParameter).Tables[0];
                return dt.Rows[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Derives the allowed certification types from the mandator's settings, reloading the
        /// mandator through BOMandator on each call.
        /// </summary>
        public static List<CertificationType> GetAllowedCertificationTypesForMandator(Guid mandatorId)
        {
            List<CertificationType> allowedCertTypes = new List<CertificationType>();

            VeldabexSettings sttings = BOMandator.GetMandator(mandatorId).VeldabexSettings;

            // With recertification disabled the list comes back empty, never null.
            if (!sttings.Features.Recertification.Enabled()) return allowedCertTypes;

            // Anniversary is always allowed once recertification is on. The two calendar-yearly
            // types are added together only when the calendar-yearly default is active. With the
            // feature on and that default off, the result is just [Anniversary].
            allowedCertTypes.Add(CertificationType.Anniversary);

            if (sttings.AdminTool.DefaultValues.CalendarYearlyRecertificationActive)
            {
                allowedCertTypes.Add(CertificationType.CalendarYearly);
                allowedCertTypes.Add(CertificationType.CalendarYearlyStartupDate);
            }

            return allowedCertTypes;
        }

		/// <summary>
        /// Finds out if a currently logged in user is exempted for a specific item
        /// Needed for MandatoryProctoring and ESign only so far
        /// </summary>
		/// <param name="user_id"></param>
        /// <param name="item_id"></param>
        /// <returns>-1 if always exempted, 0 if this is the first time the user is requested to check the exemption</returns>
		public static int GetUserItemExpirationStatusLD(int user_id, Guid item_id)
		{
			DbAccess dbAccess = new DbAccess();

			List<SqlParameter> listParameter = new List<SqlParameter>();
			listParameter.Add(new SqlParameter("@user_id", user_id));
			listParameter.Add(new SqlParameter("@item_id", item_id));

			try
			{
				// The integer result comes straight from DbAccess.Execute for the name
				// fn_GetUserItemExpirationStatusLD; no result set is read.
				return dbAccess.Execute("fn_GetUserItemExpirationStatusLD", listParameter);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		public static DataTable GetAllUserIDs(Guid? mandator_id)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();

            if (mandator_id != null)
            {
                listParameter.Add(new SqlParameter("@mandator_id", mandator_id));
            }

            try
            {
                return dbAccess.GetDataSetRows("sp_GetAllUserIDs", listParameter).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
        /// <summary>
		/// Returns all user_item entries which conditions
		/// </summary>
		/// <param name="mandatorId"></param>
		/// <returns>DateTable with Columns ("user_id", "firstName", "lastname", "email", "certificationAssignment_id", "item_id", "itemTitle", "certificateImage", "character", "scheduledRecertificationDate",
        /// , "languageCode", "firstNotificationDays", "secondNotificationDays", "certificationType")</returns>
		public static DataTable GetUsersItemsForRecertificationNotification(Guid? mandatorId = null)
		{
			// The DataSet variable is declared outside the try so the finally block can dispose
			// it.
			DbAccess dbAccess = new DbAccess();
			DataSet ds = null;

			List<SqlParameter> listParameter = new List<SqlParameter>();

			if (mandatorId != null)
			{
				listParameter.Add(new SqlParameter("@mandator_id", mandatorId));
			}

			try
			{
				ds = dbAccess.GetDataSetRows("sp_UsersItemsForRecertificationNotification", listParameter);
				// Returns null, not an empty table, when the call yields no DataSet or a DataSet
				// with no tables.
				if (ds != null && ds.Tables.Count > 0)
				{
					return ds.Tables[0];
				}

				return null;
			}
			finally
			{
				if (ds != null)
				{
					ds.Dispose();
				}
				dbAccess.CloseConnection();
			}
		}


		/// <summary>
		/// Maintaining the user_item Quickview date fields (firstPassedDate,FirstCalenderYearRecertificationDate)
		/// </summary>
		/// <param name="mandatorId">optional mandator id if null all mandator will be processed</param>
		public static void JobUpdateUserItemCertificationPeriod(Guid? mandatorId = null)
		{
			DbAccess dbAccess = new DbAccess();

			List<SqlParameter> listParameter = new List<SqlParameter>();

			if (mandatorId != null)
			{
				listParameter.Add(new SqlParameter("@mandator_id", mandatorId));
			}

			try
			{
				dbAccess.Execute("sp_JobUpdateUserItemCertificationPeriod", listParameter);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Maintaining the user_item Quickview date fields (firstPassedDate,FirstCalenderYearRecertificationDate)
		/// </summary>
		/// <param name="mandatorId">optional mandator id if null all mandator will be processed</param>
		public static void JobUpdateUserItemCertificationHistory(Guid? mandatorId = null)
		{
			DbAccess dbAccess = new DbAccess();

			List<SqlParameter> listParameter = new List<SqlParameter>();

			if (mandatorId != null)
			{
				listParameter.Add(new SqlParameter("@mandator_id", mandatorId));
			}

			try
			{
				dbAccess.Execute("sp_JobUpdateUserItemCertificationHistory", listParameter);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// StartUserItemAssignment
		/// </summary>
		/// <param name="mandatorId">optional mandator id if null all mandator will be processed</param>
		public static void JobStartUserItemAssignment(Guid? mandatorId = null)
		{
			DbAccess dbAccess = new DbAccess();

			List<SqlParameter> listParameter = new List<SqlParameter>
			{
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId }
			};

			try
			{
				dbAccess.Execute("sp_JobStartUserItemAssignment", listParameter);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// ProcessUserItemAssignment
		/// </summary>
		public static void JobProcessUserItemAssignment()
		{
			DbAccess dbAccess = new DbAccess();

			try
			{
				dbAccess.Execute("sp_JobProcessUserItemAssignment", null);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// Remove Duplicates From ItemAssignment
		/// </summary>
		/// <param name="mandatorId">optional mandator id if null all mandator will be processed</param>
		public static void JobRemoveDuplicatesUserItemAssignment(Guid? mandatorId = null)
		{
			DbAccess dbAccess = new DbAccess();		
			List<SqlParameter> listParameter = new List<SqlParameter>
			{
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId }
			};

			try
			{
				dbAccess.Execute("sp_JobRemoveDuplicatesUserItemAssignment", listParameter);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

		/// <summary>
		/// UnassignUserItemAssignment
		/// </summary>
		/// <param name="mandatorId">optional mandator id if null all mandator will be processed</param>
		public static void JobUnassignUserItemAssignment(Guid? mandatorId = null)
		{
			DbAccess dbAccess = new DbAccess();

			List<SqlParameter> listParameter = new List<SqlParameter>
			{
				new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId }
			};

			try
			{
				dbAccess.Execute("sp_JobUnassignUserItemAssignment", listParameter);
			}
			finally
			{
				dbAccess.CloseConnection();
			}
		}

        /// <summary>
        /// Runs sp_StatsUpdateUserItemAssignmentBatch over a slice of users given by start and end
        /// ids, with the mandator sent only when present.
        /// </summary>
        public static void UpdateUserItemAssignmentBatch_Old(int userStart_id, int userEnd_id, Guid? mandatorId = null)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>();
            listParameter.Add(new SqlParameter("@userStart_id", userStart_id));
            listParameter.Add(new SqlParameter("@userEnd_id", userEnd_id));

            if (mandatorId != null)
            {
                listParameter.Add(new SqlParameter("@mandator_id", mandatorId));
            }

            try
            {
                dbAccess.Execute("sp_StatsUpdateUserItemAssignmentBatch", listParameter);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Runs sp_StatsUpdateUserItemAssignmentFinish, always sending the mandator parameter typed
        /// as UniqueIdentifier.
        /// </summary>
        public static void UpdateUserItemAssignmentFinish_Old(Guid? mandatorId = null)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>
            {
                new SqlParameter("@mandator_id", SqlDbType.UniqueIdentifier) { Value = mandatorId }
            };

            try
            {
                dbAccess.Execute("sp_StatsUpdateUserItemAssignmentFinish", listParameter);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Update the current certification periods for a user_item
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="periodStart">the date the period starts</param>
        /// <param name="isInitialPeriod">indicates weather it is the initial period</param>
        public static void UpdateUserItemCertificationPeriod(int userId, Guid itemId, DateTime periodStart, bool isInitialPeriod, CertificationPeriodActionType periodActionType, int createdUserId)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> listParameter = new List<SqlParameter>
            {
                new SqlParameter("@user_id", SqlDbType.Int) { Value = userId },
                new SqlParameter("@item_id", SqlDbType.UniqueIdentifier) { Value = itemId },
                new SqlParameter("@periodStart", SqlDbType.Date) { Value = periodStart },
                new SqlParameter("@isInitialPeriod", SqlDbType.Bit) { Value = isInitialPeriod ? 1 : 0 },
                new SqlParameter("@periodActionType", SqlDbType.Int) { Value = (int)periodActionType },
                new SqlParameter("@createdUser_id", SqlDbType.Int) { Value = createdUserId },
            };

            try
            {
                dbAccess.Execute("sp_UpdateCertificationPeriod", listParameter);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Runs sp_StatsCalculateLearningStatusQuota with no parameters and returns nothing.
        /// </summary>
        public static void UpdateQuotaCalculation()
        {
            DbAccess dbAccess = new DbAccess();

            try
            {
                dbAccess.Execute("sp_StatsCalculateLearningStatusQuota", null);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }
    }
}
