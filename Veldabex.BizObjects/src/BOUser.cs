/*
 * Wraps stored-procedure calls that read and change user accounts for a mandator: blocking,
 * deleting, bulk export and import, password checks and expiry, status queries and a few lookups.
 * Nearly every method builds a list of SqlParameter, opens a fresh DbAccess, runs one procedure
 * and closes the connection in a finally block or a using block, so no connection is shared
 * between calls. Optional values are passed as typed parameters with no value instead of being
 * left out, so the procedure always receives the same parameter set. Some methods catch and log
 * failures and return a fallback value, while others let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.UI.WebControls;
using Microsoft.Graph;
using log4net;
using Veldabex.DataAccess;
using WELRODOR.Utils;
using Veldabex.Core;
using System.Data.SqlClient;
using Veldabex.ConfigurationSections;
using Veldabex.BizObjects.DataAccess;
using Veldabex.BizObjects.WaitingListAdvancement;

namespace Veldabex.BizObjects
{
    public partial class BOUser : IApiUserData
    {
        // vom GRRBASE
        /// <summary>
        /// blocks the user
        /// </summary>
        /// <param name="mandator_id">mandant id</param>
        /// <param name="logon">login name</param>
        /// <returns>true if the user was blocked</returns>
        public static bool BlockUser(Guid mandator_id, string logon)
        {
            // An empty mandator id or a null logon returns false without touching the database, so
            // the procedure is never called with those.
            if (mandator_id.Equals(Guid.Empty) || (logon == null))
            {
                return false;
            }
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@logon", logon));
            DbAccess access = new DbAccess();
            try
            {
                // Any non-null scalar from the procedure counts as success; a null result is
                // logged at info level with the mandator name and logon and reported as false.
                if (access.ExecuteScalar("sp_BlockUser", parameters) != null)
                {
                    return true;
                }
                log.Info(string.Format("user '{0}/{1}' failed to block", Veldabex.BizObjects.BOMandator.MandantName(mandator_id), logon));
                return false;
            }
            catch (Exception e)
            {
                // Database errors are logged and turned into false, so callers cannot tell a
                // failed call apart from a user that was not blocked.
                log.Error("executing 'sp_BlockUser' failed", e);
                return false;
            }
            finally
            {
                access.CloseConnection();
            }
        }

        /// <summary>
        /// Runs the physical delete procedure and returns the count that GetDataSetRows reports;
        /// the returned rows are discarded. There is no catch here, so exceptions reach the caller
        /// after the connection is closed.
        /// </summary>
        public static int DeleteUserPhysical(int userId, int? currentUserId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@intUser", userId));
            if (currentUserId.HasValue)
            {
                parameters.Add(new SqlParameter("@current_user_id", currentUserId));
            }
            else
            {
                // A typed Int parameter with no value is added when no acting user is given, so
                // the procedure receives the parameter as empty.
                parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int));
            }
            DbAccess access = new DbAccess();
            try
            {
                DataSet rResultSet;
                return access.GetDataSetRows(out rResultSet, "sp_DeleteUserPhysical", parameters);
            }
            finally
            {
                access.CloseConnection();
            }
        }

        /// <summary>
        /// Lösche User und alle abhängigkeiten in der Datenbank. LEGACY MODE.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="currentUserId"></param>
        /// <param name="trainerTeamsLinkFeatureEnabled"></param>
        /// <returns></returns>
        private static int DeleteUser(int userId, int? currentUserId, bool? trainerTeamsLinkFeatureEnabled = null)
        {
            // Starts at -1 and keeps that value only if Execute throws, but in that case the
            // exception propagates before the return is reached.
            int rv = -1;
            List<SqlParameter> parameters = new List<SqlParameter> { new SqlParameter("@user_id", userId) };
            if (currentUserId.HasValue)
            {
                parameters.Add(new SqlParameter("@current_user_id", currentUserId));
            }
            else
            {
                parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int));
            }
            // True and false become 1 and 0; with no value a BigInt-typed parameter with no value
            // is sent, leaving the choice to the procedure.
            if (trainerTeamsLinkFeatureEnabled.HasValue)
            {
                parameters.Add(new SqlParameter("@trainerTeamsLinkFeatureEnabled", trainerTeamsLinkFeatureEnabled.Value ? 1 : 0));
            }
            else
            {
                parameters.Add(new SqlParameter("@trainerTeamsLinkFeatureEnabled", SqlDbType.BigInt));
            }
            DbAccess access = new DbAccess();
            try
            {
                // The return value of Execute is what the public Delete overloads treat as success
                // (0) or failure (anything else).
                rv = access.Execute("sp_DeleteUser", parameters);
            }
            finally
            {
                access.CloseConnection();
            }
            return rv;
        }

        /// <summary>
        /// Deletes through the legacy procedure without the trainer Teams link flag, then runs
        /// waiting-list advancement for the deleted user. The advancement step only runs after a
        /// zero return value, so a failed delete never frees waiting-list places.
        /// </summary>
        public Result Delete(int userId, int currentUserId)
        {
            int rv = DeleteUser(userId, currentUserId);
            if (rv != 0)
            {
                // For example, a return value of 2 gives a failed Result with the text "Non-zero
                // return value 2 when deleting."
                return Result.Fail("Non-zero return value {0} when deleting.", new object[] { rv });
            }
            // The mandant id is taken from the acting user, not from the deleted user, because the
            // deleted user's record is already gone at this point.
            AppUser appUser = AppUser.Get(currentUserId,false);

            return WaitingListAdvancementBooking.ExecuteForDeletedUser(userId, appUser.MandantId);
        }

        /// <summary>
        /// Same sequence as the overload above, except that the trainer Teams link flag is passed
        /// to the procedure as 1 or 0.
        /// </summary>
        public Result Delete(int userId, int currentUserId, bool trainerTeamsLinkEnabled)
        {
            int rv = DeleteUser(userId, currentUserId, trainerTeamsLinkEnabled);
            if (rv != 0)
            {
                return Result.Fail("Non-zero return value {0} when deleting.", new object[] { rv });
            }

            AppUser appUser = AppUser.Get(currentUserId, false);

            return WaitingListAdvancementBooking.ExecuteForDeletedUser(userId, appUser.MandantId);
        }

        /// <summary>
        /// Reads all user data for export and hands back the first result table, or null when no
        /// table came back. The int result is the value GetDataSetRows returns.
        /// </summary>
        public static int GetAllForExport(out DataTable rResultTable)
        {
            int rv = -99;
            rResultTable = null;
            DataSet rResultSet;
            List<SqlParameter> parameters = new List<SqlParameter>();
            DbAccess access = new DbAccess();
            try
            {
                // If this call throws, the exception leaves the method after the finally block, so
                // the caller never sees the initial -99.
                rv = access.GetDataSetRows(out rResultSet, "sp_GetAllUserDataForExport", parameters);  // lesende ausführung
            }
            finally
            {
                access.CloseConnection();
            }
            // The table is taken after the connection is closed; a DataSet holds its rows in
            // memory, so they stay readable.
            if ((rResultSet != null) && (rResultSet.Tables.Count > 0))
            {
                rResultTable = rResultSet.Tables[0];
            }
            return rv;
        }


        /// <summary>
        /// Convenience overload: passes no acting user, no target id, no pre-hashed password and no
        /// area, and passes birthday, gender and employee id through to the full overload.
        /// </summary>
        public static int Import(string sLogin,
            string sPassword, string sFirstName, string sLastName, string sTitle,
            string sDivision, string sPostalCode, string sOffice,
            string sLanguage, string sRole, string sCompanyAD,
            Guid mandator_id, bool isBlocked, int gender,
            DateTime? birthday, string employeeId)
        {
            return Import(sLogin, sPassword, sFirstName, sLastName, sTitle,
            sDivision, sPostalCode, sOffice, sLanguage, sRole, sCompanyAD, mandator_id, null, null, isBlocked, null, null, birthday, gender, employeeId);
        }

        /// <summary>
        /// Shortest overload: forwards to the Guid? overload with no acting user and no target id,
        /// which then sends no birthday and gender 0.
        /// </summary>
        public static int Import(string sLogin,
            string sPassword, string sFirstName, string sLastName, string sTitle,
            string sDivision, string sPostalCode, string sOffice,
            string sLanguage, string sRole, string sCompanyAD,
            Guid mandator_id, bool isBlocked)
        {
            return Import(sLogin, sPassword, sFirstName, sLastName, sTitle,
            sDivision, sPostalCode, sOffice, sLanguage, sRole, sCompanyAD, mandator_id, null, null, isBlocked);
        }

        /// <summary>
        /// The value named createdByUserID here is passed on in the acting-user position
        /// (currentUserId) of the next overload. Birthday is sent empty and gender as 0.
        /// </summary>
        public static int Import(string sLogin,
            string sPassword, string sFirstName, string sLastName, string sTitle,
            string sDivision, string sPostalCode, string sOffice,
            string sLanguage, string sRole, string sCompanyAD,
            Guid? mandator_id, int? createdByUserID, int? idForUser, bool isBlocked)
        {
            return Import(sLogin, sPassword, sFirstName, sLastName, sTitle,
            sDivision, sPostalCode, sOffice, sLanguage, sRole, sCompanyAD, mandator_id, createdByUserID, idForUser, isBlocked, null, null, null, 0);
        }

        /// <summary>
        /// Forwards to the overload with the out parameter and drops the new user id. teamsLink and
        /// instanceLink are moved ahead of employeeId because the target overload takes them in
        /// that position.
        /// </summary>
        public static int Import(string sLogin,
            string sPassword, string sFirstName, string sLastName, string sTitle,
            string sDivision, string sPostalCode, string sOffice,
            string sLanguage, string sRole, string sCompanyAD,
            Guid? mandator_id, int? currentUserId, int? idForUser, bool isBlocked,
            string encryptedPW, string area, DateTime? birthday, int gender,
            string employeeId = null, string registernumber = null, string region = null, AppUser.UserStatus userStatus = AppUser.UserStatus.unknown, DateTime? userStatusStart = null, string teamsLink = null, string instanceLink = null)
        {
            int? newUserId;

            return Import(sLogin, sPassword, out newUserId, sFirstName, sLastName, sTitle,
                        sDivision, sPostalCode, sOffice, sLanguage, sRole, sCompanyAD, mandator_id, currentUserId, idForUser, isBlocked,
                        encryptedPW, area, birthday, gender, teamsLink, instanceLink, employeeId, registernumber, region, userStatus, userStatusStart);
        }

        /// <summary>
        /// Builds the full parameter set for sp_UserImport, runs it and reports the id of the
        /// created user through newUserId. Every string that is null is sent as a typed parameter
        /// with no value, so the procedure always gets the same set of parameters.
        /// </summary>
        public static int Import(string sLogin,
            string sPassword, out int? newUserId, string sFirstName, string sLastName, string sTitle,
            string sDivision, string sPostalCode, string sOffice,
            string sLanguage, string sRole, string sCompanyAD,
            Guid? mandator_id, int? currentUserId, int? idForUser, bool isBlocked,
            string encryptedPW, string area, DateTime? birthday, int gender, string teamsLink, string instanceLink,
            string employeeId = null, string registernumber = null, string region = null, AppUser.UserStatus userStatus = AppUser.UserStatus.unknown, DateTime? userStatusStart = null, bool reset_importer_id = false,
            bool isQualifiedTrainer = false, string ssoId = null)
        {
            // Set before anything else so the out parameter has a value on every path, including
            // when an exception is thrown.
            newUserId = null;
            int returnValue;
            List<SqlParameter> parameters = new List<SqlParameter>();
            if (sLogin != null)
            {
                parameters.Add(new SqlParameter("@vchLogon", sLogin));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchLogon", SqlDbType.VarChar));
            }
            {
                // Password order of precedence: no value at all, then the one-way hash of the
                // plain password, then a pre-hashed value. For example, with both sPassword and a
                // non-empty encryptedPW, the stored value is encryptedPW and the plain password is
                // ignored.
                SqlParameter p = new SqlParameter("@vchPassword", SqlDbType.VarChar);
                if (sPassword != null)
                {
                    p = new SqlParameter("@vchPassword", Cryptor.OneWayEncription(sPassword));
                }
                if (!string.IsNullOrEmpty(encryptedPW))
                {
                    p = new SqlParameter("@vchPassword", encryptedPW);
                }
                parameters.Add(p);
            }

            if (sFirstName != null)
            {
                parameters.Add(new SqlParameter("@vchFirstName", sFirstName));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchFirstName", SqlDbType.VarChar));
            }

            if (sLastName != null)
            {
                parameters.Add(new SqlParameter("@vchLastName", sLastName));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchLastName", SqlDbType.VarChar));
            }

            if (sTitle != null)
            {
                parameters.Add(new SqlParameter("@vchTitle", sTitle));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchTitle", SqlDbType.VarChar));
            }

            if (sDivision != null)
            {
                parameters.Add(new SqlParameter("@vchDivision", sDivision));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchDivision", SqlDbType.VarChar));
            }

            if (sPostalCode != null)
            {
                parameters.Add(new SqlParameter("@vchPostalCode", sPostalCode));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchPostalCode", SqlDbType.VarChar));
            }

            if (sOffice != null)
            {
                parameters.Add(new SqlParameter("@vchOffice", sOffice));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchOffice", SqlDbType.VarChar));
            }

            if (sLanguage != null)
            {
                parameters.Add(new SqlParameter("@vchLanguage", sLanguage));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchLanguage", SqlDbType.VarChar));
            }

            if (sRole != null)
            {
                parameters.Add(new SqlParameter("@vchRole", sRole));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchRole", SqlDbType.VarChar));
            }

            if (sCompanyAD != null)
            {
                parameters.Add(new SqlParameter("@vchCompanyAD", sCompanyAD));
            }
            else
            {
                parameters.Add(new SqlParameter("@vchCompanyAD", SqlDbType.VarChar));
            }

            // Guid.Empty is treated like a missing mandator and sent as an empty UniqueIdentifier
            // parameter.
            if (mandator_id.HasValue && !mandator_id.Equals(Guid.Empty))
            {
                parameters.Add(new SqlParameter("@uidMandantId", (Guid)mandator_id));
            }
            else
            {
                parameters.Add(new SqlParameter("@uidMandantId", SqlDbType.UniqueIdentifier));
            }

            if (idForUser.HasValue)
            {
                parameters.Add(new SqlParameter("@idForUser", idForUser));
            }
            else
            {
                parameters.Add(new SqlParameter("@idForUser", SqlDbType.Int));
            }

            // The blocked flag is sent as a byte, 1 or 0.
            parameters.Add(new SqlParameter("@isBlocked", isBlocked ? (byte)1 : (byte)0));

            if (area != null)
            {
                parameters.Add(new SqlParameter("@nvchArea", area));
            }
            else
            {
                parameters.Add(new SqlParameter("@nvchArea", SqlDbType.NVarChar));
            }

            if (currentUserId.HasValue)
            {
                parameters.Add(new SqlParameter("@current_user_id", currentUserId));
            }
            else
            {
                parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int));
            }

            // A birthday whose Ticks are 0 (DateTime.MinValue) is treated as missing and sent as
            // empty.
            if (birthday != null && ((DateTime)birthday).Ticks != 0)
            {
                parameters.Add(new SqlParameter("@birthday", (DateTime)birthday));
            }
            else
            {
                parameters.Add(new SqlParameter("@birthday", SqlDbType.DateTime));
            }

            // Only genders 0 to 3 are passed through; any other number, such as -1 or 4, is sent
            // as empty.
            if (gender >= 0 && gender <= 3)
            {
                parameters.Add(new SqlParameter("@gender", gender));
            }
            else
            {
                parameters.Add(new SqlParameter("@gender", SqlDbType.Int));
            }

            if (employeeId != null)
            {
                parameters.Add(new SqlParameter("@employeeId", employeeId));
            }
            else
            {
                parameters.Add(new SqlParameter("@employeeId", SqlDbType.NVarChar));
            }

            if (registernumber != null)
            {
                parameters.Add(new SqlParameter("@registernumber", registernumber));
            }
            else
            {
                parameters.Add(new SqlParameter("@registernumber", SqlDbType.NVarChar));
            }

            if (ssoId != null)
            {
                parameters.Add(new SqlParameter("@ssoId", ssoId));
            }
            else
            {
                parameters.Add(new SqlParameter("@ssoId", SqlDbType.NVarChar));
            }

            if (region != null)
            {
                parameters.Add(new SqlParameter("@region", region));
            }
            else
            {
                parameters.Add(new SqlParameter("@region", SqlDbType.NVarChar));
            }

            // The status enum is always sent, including the default unknown.
            parameters.Add(new SqlParameter("@userStatus", userStatus));

            // Same rule as birthday: a status start with Ticks 0 is treated as missing.
            if (userStatusStart != null && ((DateTime)userStatusStart).Ticks != 0)
            {
                parameters.Add(new SqlParameter("@userStatusStart", (DateTime)userStatusStart));
            }
            else
            {
                parameters.Add(new SqlParameter("@userStatusStart", SqlDbType.DateTime));
            }

            if (teamsLink != null)
            {
                parameters.Add(new SqlParameter("@teamsLink", teamsLink));
            }
            else
            {
                parameters.Add(new SqlParameter("@teamsLink", SqlDbType.NVarChar));
            }

            if (instanceLink != null)
            {
                parameters.Add(new SqlParameter("@instanceLink", instanceLink));
            }
            else
            {
                parameters.Add(new SqlParameter("@instanceLink", SqlDbType.NVarChar));
            }


            // Output parameter through which the procedure returns the new user's id; it is read
            // after execution.
            SqlParameter outputParameter = new SqlParameter("@newUserId", SqlDbType.Int) { Direction = ParameterDirection.Output };
            parameters.Add(outputParameter);

            // The mandator record is loaded to pass its doorpage setting along. This uses
            // mandator_id.Value, so this line expects a mandator id to be present.
            Mandator mandator = BOMandator.GetMandator(mandator_id.Value);
            parameters.Add(new SqlParameter("@viewDoorpage", mandator.ViewDoorpage));

            // The reset flag is only added when it is true, so when it is false the procedure's
            // own default applies.
            if (reset_importer_id)
            {
                parameters.Add(new SqlParameter("@reset_importer_id", reset_importer_id));
            }

            parameters.Add(new SqlParameter("@isQualifiedTrainer", isQualifiedTrainer ? 1 : 0));


            using (DbAccess access = new DbAccess())
            {
                DataSet resultSet;
                returnValue = access.GetDataSetRows(out resultSet, "sp_UserImport", parameters);

                // The as cast gives null when the procedure did not set the output, for example
                // when the value is DBNull.
                newUserId = outputParameter.Value as int?;
            }
            return returnValue;
        }

        /// <summary>
        /// This should be the only place in the code that compares names of users/logins, it uses the collate case/not sensitive so that
        /// login names that differ only in upper and lower case are regarded as the same
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool DoesUserPasswordMatch(Guid mandator_id,
                                    string username,
                                    string password)
        {
            // Any missing input means no match, so the database is never asked in those cases.
            if (mandator_id.Equals(Guid.Empty) || (username == null) || (password == null))
            {
                return false;
            }
            // The list is created with room for three entries, but only two parameters are added;
            // the password itself is never sent to the database.
            List<SqlParameter> parameters = new List<SqlParameter>(3);
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            parameters.Add(new SqlParameter("@logon", username));
            DbAccess access = new DbAccess();
            try
            {
                // Only the stored hash is fetched; the comparison with the plain password happens
                // in process through Cryptor.VerifyPassword.
                object hash = access.ExecuteScalar("sp_GetUserPasswordHash", parameters);
                if (hash == null)
                {
                    // user not known ...
                    return false;
                }
                if (Cryptor.VerifyPassword(hash.ToString(), password, false))
                {
                    return true;
                }
                // A hash that does not verify is logged at info level with mandator name and user
                // name, but never with the password.
                log.Info(string.Format("user '{0}/{1}' failed to authenticate", Veldabex.BizObjects.BOMandator.MandantName(mandator_id), username));

                // user unknown or password not correct
                return false;
            }
            catch (Exception e)
            {
                // Database errors are logged and count as a failed login.
                log.Error("executing 'sp_GetUserPasswordHash' failed", e);
                return false;
            }
            finally
            {
                access.CloseConnection();
            }
        }

        /// <summary>
        /// Returns a LoginStatus value as int. Missing input gives Failed. Otherwise the
        /// procedure's return value is passed through as it is, so its codes must match the
        /// LoginStatus members.
        /// </summary>
        public static int IsUserBlockedOrAccountExpired(Guid mandatorId, string logon)
        {
            if (mandatorId.Equals(Guid.Empty) || (logon == null))
            {
                return (int)LoginStatus.Failed;
            }
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandatorId));
            parameters.Add(new SqlParameter("@logon", logon));
            DbAccess access = new DbAccess();
            try
            {
                return (int)access.Execute("sp_IsUserBlocked", parameters);
            }
            catch (Exception e)
            {
                log.Error("executing 'sp_IsUserBlocked' failed", e);
                // On a database error the user is reported as Blocked, so a failing check refuses
                // the login instead of allowing it.
                return (int)LoginStatus.Blocked;
            }
            finally
            {
                access.CloseConnection();
            }
        }

        public static UserTrainerStatus IsUserTrainer(int userId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", userId));
            DbAccess access = new DbAccess();
            try
            {
                // Only a return value of exactly 1 means trainer; any other number means not a
                // trainer.
                return (UserTrainerStatus)((int)access.Execute("sp_IsUserTrainer", parameters) == 1 ? UserTrainerStatus.IsTrainer : UserTrainerStatus.IsNotTrainer);
            }
            catch (Exception e)
            {
                log.Error("executing 'sp_IsUserTrainer' failed", e);
                // Unknown is returned only when the call throws, which lets callers tell a
                // database error apart from a definite no.
                return UserTrainerStatus.Unknown;
            }
            finally
            {
                access.CloseConnection();
            }
        }


        public static UserLoginStatus IsUserOnline(int userId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", userId));
            DbAccess access = new DbAccess();
            try
            {
                // Same mapping as the trainer check: 1 means Online, any other value Offline, and
                // an exception gives Unknown.
                return (UserLoginStatus)((int)access.Execute("sp_IsUserOnline", parameters) == 1 ? UserLoginStatus.Online : UserLoginStatus.Offline);
            }
            catch (Exception e)
            {
                log.Error("executing 'sp_IsUserOnline' failed", e);
                return UserLoginStatus.Unknown;
            }
            finally
            {
                access.CloseConnection();
            }
        }


        /// <summary>
        /// Decides expiry in this order: an expiry of 0 days never expires, a missing change date
        /// counts as expired, an expiry of -1 days never expires, and otherwise the change date
        /// plus the expiry days is compared with database time. Because the missing-date check
        /// comes before the -1 check, a user without a recorded change date counts as expired even
        /// when the mandator uses -1.
        /// </summary>
        public static bool PasswordExpired(Mandator mandator, string username, DateTime? passwordChanged = null)
        {
            if (mandator.PasswordExpiryDays == 0) return false;
            log.DebugFormat("Testing password expiry for {0}, {1}", mandator.Name, username);
            // The change date is only looked up in the database when the caller did not supply
            // one.
            if (!passwordChanged.HasValue)
            {
                passwordChanged = BOUser.GetUserPasswordChanged(mandator.Id, username);
            }
            if (!passwordChanged.HasValue)
            {
                log.DebugFormat("passwordChanged was null => returning true", new object[0]);
                return true;
            }
            if (mandator.PasswordExpiryDays == -1)
            {
                log.DebugFormat("mandator.PasswordExpiryDays == -1 => returning false", new object[0]);
                return false;
            }
            // For example, a password changed 90 days ago with PasswordExpiryDays 60 has a
            // deadline 30 days in the past, so it is expired. Database time is used instead of the
            // local clock, so clock differences between servers do not matter.
            passwordChanged = new DateTime?(passwordChanged.Value.AddDays(mandator.PasswordExpiryDays));
            log.DebugFormat("passwordChanged = {0} < {1} = DatabaseTime", passwordChanged, Veldabex.DataAccess.Database.GetDatabaseTime());
            return passwordChanged < Veldabex.DataAccess.Database.GetDatabaseTime();
        }


        public static DateTime? GetUserPasswordChanged(Guid mandatorId, string userName)
        {
            List<SqlParameter> parameters = new List<SqlParameter>(2)
                {
                    new SqlParameter("@mandator_id", mandatorId), new SqlParameter("@logon", userName)
                };
            using (DbAccess access = new DbAccess())
            {
                // CommonHelper.GetSqlDate turns the scalar into a nullable date; an unknown user
                // or an empty column gives no date, which PasswordExpired treats as expired.
                return CommonHelper.GetSqlDate(access.ExecuteScalar("sp_GetUserPasswordChanged", parameters));
            }
        }

        /// <summary>
        /// The optional user id is only sent when given. The result depends only on whether the
        /// procedure returned a first table, not on how many rows that table holds.
        /// </summary>
        public static bool UserExists(string login, Guid mandatorID, int? user_id = null)
        {
            var Dba = new Veldabex.DataAccess.DbAccess();
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandatorID));
            parameters.Add(new SqlParameter("@login", login));
            if (user_id.HasValue) parameters.Add(new SqlParameter("@user_id", user_id.Value));
            try
            {
                DataSet ds = Dba.GetDataSetRows("sp_CheckUserExists", parameters);
                return ds == null || ds.Tables.Count == 0 || ds.Tables[0] == null ? false : true;
            }
            finally
            {
                Dba.CloseConnection();
            }
        }

        // FOR 5hop
        /// <summary>
        /// returns a sort specifier denoting the .net column names
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="ascDesc"></param>
        /// <returns></returns>
        public static SortSpec DetermineSortSpecTraining(string caption, string ascDesc)
        {
            // LastNameAsc is the default for a null or unknown caption.
            SortSpec retVal = SortSpec.LastNameAsc;
            if (caption != null)
            {
                switch (caption)
                {
                    case "firstname":
                        retVal = SortSpec.FirstNameAsc;
                        break;
                    case "lastname":
                        retVal = SortSpec.LastNameAsc;
                        break;
                    case "logon":
                        retVal = SortSpec.CodeNameAsc;
                        break;
                    case "mandator":
                        retVal = SortSpec.MandatorAsc;
                        break;
                    case "email":
                        retVal = SortSpec.EmailAsc;
                        break;
                    case "statusCode":
                        retVal = SortSpec.StatusCodeAsc;
                        break;
                    case "statusDate":
                        retVal = SortSpec.StatusDateAsc;
                        break;
                    case "data1":
                        retVal = SortSpec.Data1Asc;
                        break;
                    case "division":
                        retVal = SortSpec.DivisionAsc;
                        break;
                    case "office":
                        retVal = SortSpec.OfficeAsc;
                        break;
                }
                // Relies on every descending member directly following its ascending member in
                // SortSpec, so adding 1 turns for example FirstNameAsc into its descending member.
                // An unknown caption together with "desc" becomes the member after LastNameAsc.
                if (ascDesc.Equals("desc"))
                {
                    retVal += 1;
                }
            }
            return retVal;
        }

        // FOR 5hop
        /// <summary>
        /// returns a sort specifier denoting the .net column names
        /// </summary>
        /// <param name="caption"></param>
        /// <param name="ascDesc"></param>
        /// <returns></returns>
        public static SortSpec DetermineSortSpecStatistics(string caption, string ascDesc)
        {
            // Starts from Undef, so a caption not listed keeps Undef, and with "desc" it becomes
            // whatever member follows Undef.
            SortSpec retVal = SortSpec.Undef;
            if (caption != null)
            {
                switch (caption)
                {
                    // The captions are compared exactly, including upper and lower case, as the
                    // values stand.
                    case "Nachname":
                        retVal = SortSpec.FirstNameAsc;
                        break;
                    case "Vorname":
                        retVal = SortSpec.LastNameAsc;
                        break;
                    case "descUserCn":
                        retVal = SortSpec.CodeNameAsc;
                        break;
                }
                // A null caption skips this step, so ascDesc is only read when a caption is given.
                if (ascDesc.Equals("desc"))
                {
                    retVal += 1;
                }
            }
            return retVal;
        }
        

        public static DateTime? GetUserLastLoginDate(int userId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", userId));
            DbAccess access = new DbAccess();
            try
            {
                // The scalar goes through CommonHelper.GetDate, so the result is a nullable date
                // and not a raw database value.
                return CommonHelper.GetDate(access.ExecuteScalar("sp_GetUserLastLoginDate", parameters));
            }
            finally
            {
                access.CloseConnection();
            }
        }


        public static bool SelectHasExchanger(int userId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", userId));
            DbAccess access = new DbAccess();
            try
            {
                // The scalar is turned into a string and parsed by CommonHelper.GetBool; a result
                // with no value falls through to false after the connection is closed.
                var hex = CommonHelper.GetBool(access.ExecuteScalar("sp_GetUserHasExchanger", parameters).ToString());
                if (hex != null)
                {
                    return (bool)hex;
                }

            }
            finally
            {
                access.CloseConnection();
            }
            return false;
        }


        public static DataTable GetDivisions(Guid? mandatorId)
        {
            // Guid.Empty is treated the same as no mandator.
            if (mandatorId != null && Guid.Empty.Equals(mandatorId)) mandatorId = null;
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandatorId));
            DbAccess access = new DbAccess();
            try
            {
                DataSet rResultSet = null;
                // The count returned by GetDataSetRows is ignored; only the first table matters,
                // and null is returned when no table came back.
                access.GetDataSetRows(out rResultSet, "sp_GetDivisions", parameters);
                if ((rResultSet != null) && (rResultSet.Tables.Count > 0))
                {
                    return rResultSet.Tables[0];
                }
                return null;
            }
            finally
            {
                access.CloseConnection();
            }
        }


        /// <summary>
        /// Returns the whole DataSet when it has at least one table, otherwise null. Exceptions are
        /// not caught here.
        /// </summary>
        public static DataSet SelectSCORMResults(Guid mandator_id)
        {
            DbAccess da = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            try
            {
                DataSet ds = da.GetDataSetRows("sp_GetUserSCORMResults", parameters);
                if (ds != null && ds.Tables.Count > 0)
                {
                    return ds;
                }
            }
            finally
            {
                da.CloseConnection();
            }
            return null;
        }

        /// <summary>
        /// Anzahl der aktuell verbundenen Teilnehmer für den Mandanten [5HOP]
        /// </summary>
        /// <param name="mandator_id"></param>
        /// <returns></returns>
        public static int GetCountLoggedOnUsers(Guid mandator_id)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            DbAccess access = new DbAccess();
            try
            {
                // The scalar is cast to int directly; any failure, including a null result or a
                // database error, gives -1, so callers should treat a negative count as unknown.
                return (int)access.ExecuteScalar("sp_GetCountLoggedOnUsers", parameters);
            }
            catch
            {
                return -1;
            }
            finally
            {
                access.CloseConnection();
            }
        }

    }

}
