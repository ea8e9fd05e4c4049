/*
 * Read and delete access to test-session statistics, group-test state and user test status, all
 * done through stored procedures. Each database method creates its own DbAccess, builds a list of
 * SqlParameter objects, runs one procedure and closes the connection in a finally block, so the
 * connection is closed even when the call throws. Optional filters are either left out of the
 * parameter list or sent as DBNull.Value, depending on the method. Many public overloads fill in
 * defaults and pass on to one full method per procedure. Deletion and question-removal routines
 * first read rows through the lookup methods, then act on each row in turn.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using log4net;
using System.Data;

using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

using Veldabex.DataAccess;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.DataLayers {
    public partial class DataLayerDb {

        /// <summary>
        /// Returns the first result table of the question statistics procedure for one question,
        /// optionally limited to a date range. If the procedure returns no result set, Tables[0]
        /// throws instead of returning null.
        /// </summary>
        public DataTable GetStatsQuestion(Guid question_id, DateTime? dateFrom, DateTime? dateTo) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@question_id", question_id));
            // A missing date is sent as DBNull.Value, so the procedure receives an explicit SQL
            // NULL for this parameter rather than having it left out.
            if (dateFrom == null) {
                parameters.Add(new SqlParameter("@dateFrom", DBNull.Value));
            }
            else {
                parameters.Add(new SqlParameter("@dateFrom", dateFrom));
            }

            if (dateTo == null) {
                parameters.Add(new SqlParameter("@dateTo", DBNull.Value));
            }
            else {
                parameters.Add(new SqlParameter("@dateTo", dateTo));
            }

            try {
                // The DataTable is returned from inside try, and the finally block still runs
                // afterwards to close the connection.
                return dbAccess.GetDataSetRows("sp_GetTasStatsQuestionStatistic", parameters).Tables[0];
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Passes the four identifiers to the choice procedure and returns the integer that
        /// DbAccess.Execute yields for that call. No result set is read.
        /// </summary>
        public Int32 GetStatsQuestionChoice(Guid testsession_id, Guid question_id, Guid questionpart_id, Guid answerpart_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            
            parameters.Add(new SqlParameter("@testsession_id", testsession_id));
            parameters.Add(new SqlParameter("@question_id", question_id));
            parameters.Add(new SqlParameter("@questionpart_id", questionpart_id));
            parameters.Add(new SqlParameter("@answerpart_id", answerpart_id));

            try {
                return dbAccess.Execute("sp_GetTasStatsQuestionChoice", parameters);
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Gets a count through an output parameter instead of a result set. Null dates are sent as
        /// DBNull.Value in the same way as GetStatsQuestion.
        /// </summary>
        public int GetStatsAnswerPartSelectedCount(Guid answerPart_id, DateTime? dateFrom, DateTime? dateTo) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            // The parameter is named @answer_partId, which differs in spelling from the method
            // argument. The name must match the one the procedure declares.
            parameters.Add(new SqlParameter("@answer_partId", answerPart_id));
            if (dateFrom == null) {
                parameters.Add(new SqlParameter("@dateFrom", DBNull.Value));
            } else {
                parameters.Add(new SqlParameter("@dateFrom", dateFrom));
            }
            if (dateTo == null) {
                parameters.Add(new SqlParameter("@dateTo", DBNull.Value));
            } else {
                parameters.Add(new SqlParameter("@dateTo", dateTo));
            }

            // The output parameter must be typed and marked as Output before execution so that the
            // procedure can write @result back into result.Value.
            SqlParameter result = new SqlParameter("@result", SqlDbType.Int);
            result.Direction = ParameterDirection.Output;
            parameters.Add(result);

            try {
                dbAccess.Execute("sp_GetTasStatsAnswerPartSelectedCount", parameters);
                int iResult = 0;
                // The value is parsed from its string form. If the procedure sets @result to 42,
                // the string "42" parses to 42. A DBNull value turns into an empty string,
                // TryParse fails, and 0 is returned.
                if(Int32.TryParse(result.Value.ToString(), out iResult)) {
                    return iResult;
                }
                return 0;
            } finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the first table of the discrepancy analysis for one question category. Tables[0]
        /// throws if no result set comes back.
        /// </summary>
        public DataTable GetStatsDiscrepancyAnalysisForQuestionCategory(Guid questionCategory_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@questionCategory_id", questionCategory_id));

            try {
                return dbAccess.GetDataSetRows("sp_GetDiscrepancyAnalysisForQuestionCategory", parameters).Tables[0];
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Same pattern as the category version, but keyed by a single question id.
        /// </summary>
        public DataTable GetStatsDiscrepancyAnalysisForQuestion(Guid question_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@question_id", question_id));

            try {
                return dbAccess.GetDataSetRows("sp_GetDiscrepancyAnalysisForQuestion", parameters).Tables[0];
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Shortest entry point of the overload chain. It passes no target group, and each later
        /// overload adds one more default until the ten-argument method builds the call.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(Int32 user_id, Boolean assigned, Boolean sortAscending) {
            return GetStatsTestSessionsAssignedToUser(user_id, null, assigned, sortAscending);
        }

        public DataTable GetStatsTestSessionsAssignedToUser(Int32 user_id, Int32? targetGroup_id, Boolean assigned, Boolean sortAscending) {
            // Passing null as language_id selects the Int32? overload, and withoutExpired is fixed
            // to true.
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, null, assigned, sortAscending, true);
        }

        /// <summary>
        /// Takes a non-nullable language id and passes it on unchanged, with withoutExpired fixed
        /// to true.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(Int32 user_id, 
                                                            Int32? targetGroup_id, 
                                                            int language_id, 
                                                            Boolean assigned, 
                                                            Boolean sortAscending) {
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, language_id, assigned, sortAscending, true);
        }

        public DataTable GetStatsTestSessionsAssignedToUser(Int32 user_id, 
                                                            Int32? targetGroup_id, 
                                                            Int32? language_id, 
                                                            Boolean assigned, 
                                                            Boolean sortAscending, 
                                                            bool withoutExpired) {
            // Fills in VisibleState.New, cast to int, as the default visibility filter.
            return GetStatsTestSessionsAssignedToUser(user_id, targetGroup_id, language_id, assigned, sortAscending, withoutExpired, (int)VisibleState.New);
        }

        public DataTable GetStatsTestSessionsAssignedToUser(Int32 user_id, 
                                                            Int32? targetGroup_id, 
                                                            Int32? language_id, 
                                                            Boolean assigned, 
                                                            Boolean sortAscending, 
                                                            bool withoutExpired, 
                                                            int visible) {
            // Fills in the remaining defaults: no list of target group ids,
            // isAuthorizedForAllTgsContent set to true, and no test id. For example, a call with
            // only (user, assigned, sort) reaches the full method as targetGroup null, list null,
            // true, test null, language null, withoutExpired true, visible New.
            return GetStatsTestSessionsAssignedToUser(user_id, 
                                                      targetGroup_id, 
                                                      null, 
                                                      true, 
                                                      null, 
                                                      language_id, 
                                                      assigned, 
                                                      sortAscending, 
                                                      withoutExpired,
                                                      visible);
        }
        /// <summary>
        /// The full method that builds the parameter list for the assigned test sessions procedure.
        /// A single target group id, a test id or a language id is sent only when it is not null,
        /// so the procedure's own defaults apply when it is left out.
        /// </summary>
        public DataTable GetStatsTestSessionsAssignedToUser(Int32 user_id, Int32? targetGroup_id, List<Int32> targetGroupIds, bool isAuthorizedForAllTgsContent, Guid? test_id, Int32? language_id, Boolean assigned, Boolean sortAscending, bool withoutExpired, int visible)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@assigned", assigned));
            if (targetGroup_id != null)
            {
                parameters.Add(new SqlParameter("@targetGroup_id", (Int32)targetGroup_id));
            }

            // The list of target group ids is always added through DbUtil.Param, even when the
            // list is null, unlike the optional single ids around it.
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));
              
            if (test_id != null)
            {
                parameters.Add(new SqlParameter("@test_id", (Guid)test_id));
            }
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            if (language_id != null) {
                parameters.Add(new SqlParameter("@language_id", (Int32)language_id));
            }
            parameters.Add(new SqlParameter("@withoutExpired", withoutExpired));
            parameters.Add(new SqlParameter("@visible", visible));

            try {
                return dbAccess.GetDataSetRows("sp_GetTasStatsTestSessionsAssignedToUser", parameters).Tables[0];
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Overloads of GetTestSessionsByUser narrow the filter step by step. Test and module ids
        /// that are not passed go on as null and are therefore left out of the procedure call.
        /// </summary>
        public DataTable GetTestSessionsByUser(Int32 current_user_id, Int32 user_id, Boolean sortAscending) {
            return GetTestSessionsByUser(current_user_id, user_id, null, null, null, sortAscending, false);
        }

        public DataTable GetTestSessionsByUser(Int32 current_user_id, Int32 user_id, Guid test_id, Boolean sortAscending) {
            // The Guid test id converts implicitly to Guid?. Guid.Empty is therefore sent as a
            // real value and is not dropped, because GetTestSessions only checks test_id for null.
            return GetTestSessionsByUser(current_user_id, user_id, test_id, null, null, sortAscending, false);
        }

        public DataTable GetTestSessionsByUser(Int32 current_user_id, Int32 user_id, Guid test_id, Guid module_id, Boolean sortAscending) {
            return GetTestSessionsByUser(current_user_id, user_id, test_id, module_id, null, sortAscending, false);
        }

        /// <summary>
        /// Maps the user-based query onto GetTestSessions. There is no mandator, title, training
        /// dates, org units or target groups, includeOnlyOULeafManagers is false,
        /// isAuthorizedForAllTgsContent is true, and isEventFeedback keeps its default of false.
        /// </summary>
        public DataTable GetTestSessionsByUser(Int32 current_user_id, Int32? user_id, Guid? test_id, Guid? module_id, Guid? training_id, Boolean sortAscending, Boolean isTrainerFeedback = false) {
            return GetTestSessions(current_user_id, null, user_id, test_id, module_id, training_id, null, null, null,
                                    null, false, null, true, sortAscending, isTrainerFeedback);
        }

        /// <summary>
        /// The general query for test sessions behind all GetTestSessionsByUser overloads. Each
        /// nullable filter is sent only when it has a value, and the lists and flags are always
        /// sent. It returns null when the procedure produces no result set.
        /// </summary>
        public DataTable GetTestSessions(Int32 current_user_id,
                                         Guid? mandator_id,
                                         Int32? filter_user_id,
                                         Guid? test_id,
                                         Guid? module_id,
                                         Guid? training_id,
                                         Guid? title_id,
                                         DateTime? trainingStart,
                                         DateTime? trainingEnd,
                                         List<Guid> orgUnitIds,
                                         Boolean includeOnlyOULeafManagers,
                                         List<Int32> targetGroupIds,
                                         Boolean isAuthorizedForAllTgsContent,
                                         Boolean sortAscending,
                                         Boolean isTrainerFeedback = false,
                                         Boolean isEventFeedback=false) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            // The current user id is given an explicit SqlDbType.Int instead of having its type
            // inferred from the value.
            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });

            // A mandator id is left out both when it is null and when it equals Guid.Empty, so
            // either one means no mandator filter.
            if (mandator_id != null && mandator_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            }

            if (filter_user_id != null) {
                // The filter user is sent under the procedure name @user_id, while current_user_id
                // is always present separately.
                parameters.Add(new SqlParameter("@user_id", filter_user_id));
            }
            if (test_id != null) {
                parameters.Add(new SqlParameter("@test_id", test_id));
            }
            if (module_id != null) {
                parameters.Add(new SqlParameter("@module_id", module_id));
            }
            if (training_id != null) {
                parameters.Add(new SqlParameter("@training_id", training_id));
            }
            if (title_id != null) {
                parameters.Add(new SqlParameter("@title_id", title_id));
            }
            if (trainingStart != null) {
                parameters.Add(new SqlParameter("@trainingStart", trainingStart));
            }
            if (trainingEnd != null) {
                parameters.Add(new SqlParameter("@trainingEnd", trainingEnd));
            }
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            // includeOnlyOULeafManagers is sent under the procedure's name @childManagersOnly.
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));
            parameters.Add(new SqlParameter("@isTrainerFeedback", isTrainerFeedback));
            parameters.Add(new SqlParameter("@isEventFeedback", isEventFeedback));

            try {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetTasTestSessionsByUser", parameters);
                // Unlike the statistics methods above, an empty DataSet here gives null instead of
                // an exception, so callers must check for null.
                if (ds.Tables.Count > 0) {
                    return ds.Tables[0];
                }
                else {
                    return null;
                }
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the user test status rows for a mandator, with optional user and test filters
        /// and access-scope lists. It returns null when there is no result set.
        /// </summary>
        public DataTable GetUserTestStatus(Int32 current_user_id,
                                           Guid mandator_id, 
                                           Int32? user_id,
                                           Guid? test_id,
                                           List<Int32> targetGroupIds,
                                           List<Guid> orgUnitIds,
                                           Boolean includeOnlyOULeafManagers,
                                           Boolean isAuthorizedForAllTgsContent,
                                           Boolean assigned)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = current_user_id });
            // The mandator id is always sent here, even when it is Guid.Empty, unlike
            // GetTestSessions.
            parameters.Add(new SqlParameter("@mandator_id", mandator_id));
            if(user_id != null)
            {
                parameters.Add(new SqlParameter("@user_id", user_id));
            }
            // A test id that is null or equal to Guid.Empty is left out, so both mean all tests.
            if (test_id != null && test_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@test_id", test_id));
            }
            parameters.Add(DbUtil.Param("@targetGroupIds", targetGroupIds));
            parameters.Add(DbUtil.Param("@orgUnitIds", orgUnitIds));
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));
            parameters.Add(new SqlParameter("@isAuthorizedForAllTgsContent", isAuthorizedForAllTgsContent));
            parameters.Add(new SqlParameter("@assigned", assigned));
            
            try 
            {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetUserTestStatus", parameters);
                if (ds.Tables.Count > 0)
                {
                    return ds.Tables[0];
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
        /// Returns the sessions of one user on one test that are not finished. The module, training
        /// and trainer filters are optional, and null is returned when there is no result set.
        /// </summary>
        public DataTable GetNotFinishedTestSessionsByUser(
            Int32 user_id,
            Guid test_id,
            Guid module_id,
            Boolean sortAscending,
            Guid? training_id = null,
            Guid? trainer_id = null)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@test_id", test_id));
            // Guid.Empty stands for no module here, so the parameter is left out and the
            // procedure's default applies.
            if (module_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@module_id", module_id));
            }
            // The nullable training and trainer ids are left out when they are null or equal to
            // Guid.Empty.
            if (training_id != null && training_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@training_id", training_id));
            }
            if (trainer_id != null && trainer_id != Guid.Empty)
            {
                parameters.Add(new SqlParameter("@trainer_id", trainer_id));
            }
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));

            try {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetTasNotFinishedTestSessionsByUser", parameters);
                if (ds.Tables.Count > 0) {
                    return ds.Tables[0];
                }
                else {
                    return null;
                }
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the last test session of a user for one test. It is limited to a module only
        /// when module_id is not Guid.Empty, and it returns null when there is no result set.
        /// </summary>
        public DataTable GetLastTestSessionByUser(Int32 user_id,
                                                      Guid test_id,
                                                      Guid module_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@user_id", user_id));
            parameters.Add(new SqlParameter("@test_id", test_id));
            if (module_id != Guid.Empty) {
                parameters.Add(new SqlParameter("@module_id", module_id));
            }
            
            try {
                DataSet ds = dbAccess.GetDataSetRows("sp_GetTasLastTestSessionByUser", parameters);
                if (ds.Tables.Count > 0) {
                    return ds.Tables[0];
                }
                else {
                    return null;
                }
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Deletes all sessions that GetTestSessionsByUser returns for this user and test. Each
        /// session is deleted by its own call, and a failure stops the loop with the remaining rows
        /// left as they are.
        /// </summary>
        public void DeleteTestSessionsByUser(Int32 current_user_id, Int32 user_id, Guid test_id, Guid module_id) {

            // With Guid.Empty the module-less overload is chosen, which passes a null module and
            // covers the test's sessions in all modules. Otherwise the query is limited to the
            // given module. Sorting is descending.
            DataTable testSessions = module_id == Guid.Empty ? GetTestSessionsByUser(current_user_id, user_id, test_id, false) : GetTestSessionsByUser(current_user_id, user_id, test_id, module_id, false);
            if (testSessions == null) {
                return;
            }

            foreach (DataRow row in testSessions.Rows) {
                // The id column is read back through its string form into a Guid. The Guid
                // constructor throws FormatException if the value cannot be parsed.
                Guid testSession_id = new Guid(row["id"].ToString());
                DeleteTasTestSessionPhysical(testSession_id);
            }
        }

        /// <summary>
        /// Deletes the statistics records of the sessions a user has for the given test. The
        /// session lookup is the same as in DeleteTestSessionsByUser, but
        /// DeleteTasStatsTestSessionPhysical is called for each session id.
        /// </summary>
        public void DeleteStatsTestSessionsByUser(Int32 current_user_id, Int32 user_id, Guid test_id, Guid module_id) {
            
            Test test = GetTest(test_id, SerializeOptions.QuickTestInfo);
            // The loop runs over a list that holds only the single test id passed in.
            List<Guid> test_ids = new List<Guid>();
            test_ids.Add(test_id);

            foreach (Guid test_id_iterate in test_ids) {

                DataTable testSessions = module_id == Guid.Empty ? GetTestSessionsByUser(current_user_id, user_id, test_id_iterate, false) : GetTestSessionsByUser(current_user_id, user_id, test_id_iterate, module_id, false);
                if (testSessions == null) {
                    // A null table ends the whole method, not only the current pass of the loop.
                    return;
                }

                foreach (DataRow row in testSessions.Rows) {
                    Guid testSession_id = new Guid(row["id"].ToString());
                    DeleteTasStatsTestSessionPhysical(testSession_id);
                }
            }
        }

        /// <summary>
        /// Writes a user's test status for one session through sp_UpdateUserTestStatus. Failures
        /// are logged and not thrown, so callers get no sign that the update failed.
        /// </summary>
        public void UpdateUserTestStatus(Nullable<Int32> userId, 
                                         Guid testId, 
                                         Guid testsession_id,
                                         Nullable<Int32> passed, 
                                         Nullable<Decimal> pctQuestions) {
            DbAccess dbAccess = new DbAccess();
            Int32 returnValue = 0;
            List<SqlParameter> parameters = new List<SqlParameter>();

            // The user id, passed flag and percentage are sent only when they have values, so null
            // keeps the procedure's defaults.
            if(userId != null)
            {
                parameters.Add(new SqlParameter("@user_id", userId));
            }
            parameters.Add(new SqlParameter("@test_id", testId));
            parameters.Add(new SqlParameter("@testsession_id", testsession_id));

            if (passed != null) {
                parameters.Add(new SqlParameter("@passed", passed));
            }
            if (pctQuestions != null) {
                parameters.Add(new SqlParameter("@pctQuestions", pctQuestions));
            }

            // The change reason is always LastTestsessionDeleted, whatever the caller passes in.
            parameters.Add(new SqlParameter("@createdReason_id", (int)UserTestStateChangeReason.LastTestsessionDeleted));

            try 
            {
                returnValue = dbAccess.Execute("sp_UpdateUserTestStatus", parameters);
            }
            catch (Exception ex) 
            {
                // The exception is logged and then swallowed. returnValue stays 0 in this case, so
                // the finally block does not log it again.
                log.ErrorFormat("UpdateUserTestStatus caused an internal Error: '{0}'", ex.ToString());
            }
            finally 
            {
                // Only a non-zero return from Execute is logged at info level. Zero passes without
                // a log entry.
                if (returnValue != 0) 
                {
                    log.InfoFormat("UpdateUserTestStatus exited with return from DB call with value '{0}'", returnValue.ToString());
                }

                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Convenience overload with no user filter and addQuestionInfo set to false.
        /// </summary>
        public DataTable GetStatsTestSessionQuestionStatisticsByTest(Guid? test_id, Guid? testSession_id, Boolean sortAscending) {
            return GetStatsTestSessionQuestionStatisticsByTest(test_id, testSession_id, null, sortAscending, false);
        }

        /// <summary>
        /// Returns per-question statistics of the sessions for a test or a single session.
        /// Tables[0] throws if the procedure returns no result set.
        /// </summary>
        public DataTable GetStatsTestSessionQuestionStatisticsByTest(Guid? test_id,
                                                                    Guid? testSession_id,
                                                                    Int32? user_id,
                                                                    Boolean sortAscending,
                                                                    Boolean addQuestionInfo) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            // The test and session ids are added even when they are null. A parameter whose Value
            // is null is not sent, so the procedure uses its default for it, unlike a DBNull.Value
            // parameter.
            parameters.Add(new SqlParameter("@test_id", test_id));
            if (user_id != null) {
                parameters.Add(new SqlParameter("@user_id", user_id));
            }
            parameters.Add(new SqlParameter("@testSession_id", testSession_id));
            parameters.Add(new SqlParameter("@sortAscending", sortAscending));
            parameters.Add(new SqlParameter("@addQuestionInfo", addQuestionInfo));

            try {
                return dbAccess.GetDataSetRows("sp_GetTasStatsTestSessionQuestionStatisticsByTest", parameters).Tables[0];
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns question statistics across tests for the current user's scope. Each id list is
        /// sent only when it is not null, so a null list leaves that filter at the procedure's
        /// default.
        /// </summary>
        public DataTable GetStatsTestSessionQuestionStatistics(int currentUserId, List<Guid> testIDs, List<Int32> targetGroupIDs, List<Guid> orgUnitIDs, Boolean includeOnlyOULeafManagers) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();

            parameters.Add(new SqlParameter("@current_user_id", SqlDbType.Int) { Value = currentUserId });
            if(testIDs != null)
            {
                parameters.Add(DbUtil.Param("@testIDs", testIDs));
            }
            if(targetGroupIDs != null)
            {
                parameters.Add(DbUtil.Param("@targetGroupIDs", targetGroupIDs));
            }
            if(orgUnitIDs != null)
            {
                parameters.Add(DbUtil.Param("@orgUnitIDs", orgUnitIDs));
            }
            // The leaf-manager flag is always sent, under the name @childManagersOnly.
            parameters.Add(new SqlParameter("@childManagersOnly", includeOnlyOULeafManagers));

            try {
                return dbAccess.GetDataSetRows("sp_GetTasStatsTestSessionQuestionStatistics", parameters).Tables[0];
            } finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Copies the shared state of a group test into the given session object. It does nothing
        /// for sessions that are not group tests, and it changes the session only when the state
        /// procedure returns a row.
        /// </summary>
        public void SyncTestSessionWithGroupTestState(TestSession ts) {
            if (ts.GroupTest) {
                DbAccess dbAccess = new DbAccess();
                List<SqlParameter> parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@test_id", ts.TestId));
                parameters.Add(new SqlParameter("@module_id", ts.ModuleId));
                try {
                    // This method reads the state through a data reader, whereas GetGroupTestState
                    // reads the same procedure into a DataTable.
                    SqlDataReader rowMaster = dbAccess.GetDataRows("sp_GetTasGroupTestState", parameters);
                    if (rowMaster.HasRows) {
                        // Only the first row is read. The columns are cast directly, so a DBNull
                        // in any of them would throw InvalidCastException.
                        rowMaster.Read();
                        ts.State = (TestSession.TestSessionState)rowMaster["testSessionState"];
                        // The question index is taken from the database only when the part index
                        // has changed. A session that stays in the same part keeps its own
                        // question index. For example, local part 1 and database part 2 give part
                        // 2 and the stored question index, while local part 2 and database part 2
                        // leave the question index unchanged.
                        if (ts.CurrentPartIndex != (Int32)rowMaster["testPartIndex"]) {
                            // The part index is assigned before CurrentPart is used on the next
                            // line.
                            ts.CurrentPartIndex = (Int32)rowMaster["testPartIndex"];
                            ts.CurrentPart.CurrentQuestionIndex = (Int32)rowMaster["questionIndex"];
                        }
                        ts.CurrentPartIndex = (Int32)rowMaster["testPartIndex"];
                    }
                }
                finally {
                    dbAccess.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Returns the shared state of a group test for a test and module. It gives Unknown when
        /// the procedure returns no rows.
        /// </summary>
        public TestSession.TestSessionState GetGroupTestState(Guid test_id, Guid module_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@test_id", test_id));
            parameters.Add(new SqlParameter("@module_id", module_id));
            try {
                DataTable dataRows = dbAccess.GetDataSetRows("sp_GetTasGroupTestState", parameters).Tables[0];
                if (dataRows.Rows.Count > 0) {
                    // The value is converted by CommonHelper.GetInt, which receives Unknown as its
                    // second argument, before it is cast to the state enum.
                    return (TestSession.TestSessionState)CommonHelper.GetInt(dataRows.Rows[0]["testSessionState"], (int)TestSession.TestSessionState.Unknown);
                }
            }
            finally {
                dbAccess.CloseConnection();
            }
            // Reached when there are no rows. An exception from the procedure call propagates
            // instead of producing Unknown.
            return TestSession.TestSessionState.Unknown;
        }

        /// <summary>
        /// Runs the procedure that removes the group test state for this test and module. Nothing
        /// is returned.
        /// </summary>
        public void RemoveGroupTestState(Guid test_id, Guid module_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@test_id", test_id));
            parameters.Add(new SqlParameter("@module_id", module_id));
            try {
                dbAccess.Execute("sp_RemoveTasGroupTestState", parameters);
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Runs the procedure that removes the group test sessions for this test and module. It
        /// does not call RemoveGroupTestState itself.
        /// </summary>
        public void RemoveGroupTestSessions(Guid test_id, Guid module_id) {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("@test_id", test_id));
            parameters.Add(new SqlParameter("@module_id", module_id));
            try {
                dbAccess.Execute("sp_RemoveTasGroupTestSessions", parameters);
            }
            finally {
                dbAccess.CloseConnection();
            }
        }

    
        /// <summary>
        /// Entfernt eine Frage nachträglich von allen Tests, welche diese
        /// Frage enthalten.
        /// </summary>
        /// <param name="questionId"></param>
        /// <param name="userId"></param>
        public void RemoveQuestionFromTests(Guid questionId, int userId) {
            // die Tests holen, welche die Frage enthalten.
            DataTable allTestIds = GetTestTableByQuestion(questionId);
            // There is nothing to do when the question is in no test, and the question itself is
            // not loaded in that case.
            if (allTestIds == null || allTestIds.Rows.Count == 0) return;

            // Eigenschaften holen
            var q = GetQuestion(questionId, new SerializeOptions());

            // die letzte Kategorie auslesen, und dann an allen Prüfungen entfernen
            List<Veldabex.BizObjects.Tas.Categories.QuestionCategory> pathToQuestion = new List<Veldabex.BizObjects.Tas.Categories.QuestionCategory>();
            // Stays null until a category containing the question is found, and it is used as the
            // signal to stop searching further top-level categories.
            Veldabex.BizObjects.Tas.Categories.QuestionCategory lastCategory = null;
            // Only the children of the mandator's special question-tree category and their direct
            // children are searched. The first second-level category that contains the question
            // decides the path.
            foreach (var qc in GetSpecialQuestionCategory(q.MandatorId,
                    Veldabex.BizObjects.Tas.Categories.QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, userId).Children) {
                // falls die Daten gefunden wurden, müssen die restlichen Kategorien nicht mehr durchsucht werden
                // (die Frage kann aber u.U. an mehreren Stellen liegen)
                if (lastCategory == null) {
                    foreach (var qc2 in qc.Children) {
                        var r = qc2.ContainsQuestionId(q.Id, true);
                        if (r != null) {
                            // The path from this category down to the question is what AddQuestion
                            // receives below. If nothing matches, the path stays an empty list.
                            pathToQuestion = qc2.GetPathToQuestion(q.Id);
                            lastCategory = r;
                            break;
                        }
                    }
                }
            }

            // und Fragen aus jedem Test entfernen
            foreach (DataRow dr in allTestIds.Rows) {
                // testIdS is declared outside try so that the catch block can still log which test
                // id failed.
                var testId = new Guid();
                var testIdS = string.Empty;
                try {
                    testIdS = dr["id"].ToString();
                    testId = new Guid(testIdS);
                    // Each test is loaded in full and then given the question in
                    // AssignmentMode.Deleted, which is how this method marks the question as
                    // removed from the test.
                    Test test = GetTest(testId, SerializeOptions.Default);
                    // Frage löschen
                    test.AddQuestion(q.Id, pathToQuestion, QuestionPool.AssignmentMode.Deleted);
                }
                catch (Exception x) {
                    // A failure on one test is only logged as a warning, and the loop goes on with
                    // the remaining tests.
                    log.Warn("ERROR in RemoveQuestionFromTest() TestID=" + testIdS, x);
                    // Sicherheitsmechanismus: wenn ein Test sich nicht ändert, der Rest soll aber funktionieren. Daher die Exception
                    // schlucken und im File loggen reicht
                }
            }
        }

        /// <summary>
        /// Builds a multilingual text for a resource key from the mandator's languages. It falls
        /// back to the default mandator when the mandator has no languages, and to the key itself
        /// when no text could be built. For example, with languages 1 and 2, the text for 1 creates
        /// the result and the text for 2 is added to it.
        /// </summary>
        private static PlainMultilingualText ResourceString(Guid mandatorId, string key) {
            Mandator boMandator = BOMandator.GetMandator(mandatorId);
            PlainMultilingualText result = null;

            // Keine Sprache definiert. dann nehmen wir halt den Default-Mandator!
            if (boMandator.Languages.Length == 0) boMandator = BOMandator.DefaultMandator;

            // The first language creates the PlainMultilingualText, and each later language adds
            // its text to that same object.
            foreach (var languageId in boMandator.Languages) {
                if (result == null) result = PlainMultilingualText.New(boMandator.ResourceString(languageId, key), languageId);
                else result.AddText(boMandator.ResourceString(languageId, key), languageId);
            }

            // Keine Sprache gefunden - dann den Schlüssel selbst in der Standardsprache verwenden
            if (result == null) result = PlainMultilingualText.New(key, boMandator.DefaultLanguageId);

            // The result is not null here, because the last fallback creates it from the key and
            // the mandator's default language id.
            return result;
        }
    }
}
