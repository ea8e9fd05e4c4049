/*
 * Reads and writes the per-question state of a test session through stored procedures and records
 * the statistics of a finished session. The three single-question readers and the private part
 * reader share one pattern: they create a DbAccess, build SqlParameters, log any exception instead
 * of rethrowing it, close the connection in a finally block and return null when nothing was read.
 * The single-question readers turn their row into a TestSessionQuestion through
 * GetTestSessionQuestionFromDataRow. SaveTestSessionQuestion writes one question row; if that call
 * throws, it corrects the topic and subject group references on the passed object and retries
 * once. SaveTestSessionStatistics evaluates the session, writes a session row, then per-question,
 * per-question-total and per-choice rows, commits them, and finally updates the user's test
 * status.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Drawing.Imaging;
using Veldabex.DataAccess;
using Veldabex.Core;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using System.Data.SqlClient;
using log4net;
using log4net.Config;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        /// <summary>
        /// Returns the raw rows for every question of one part of a session, without mapping them
        /// to objects. If the stored procedure throws, the exception is only logged and the method
        /// returns null, so callers must check for null rather than expect an empty table.
        /// </summary>
        private DataTable GetTestSessionQuestionsAll(Guid testSessionId, Guid testPartId)
        {

            DataLayerDb.log.Debug("DataLayerDb.GetTestSessionQuestionsAll(" + testPartId.ToString() + ") started...");
            // The stopwatch starts here; EndTick below writes the elapsed time into the debug log
            // together with the given prefix.
            WELRODOR.Utils.StopWatch sw = new WELRODOR.Utils.StopWatch();

            DbAccess db = new DbAccess();
            DataTable dt = null;
            List<SqlParameter> args = new List<SqlParameter>();

            args.Add(new SqlParameter("@testSessionId", testSessionId));
            args.Add(new SqlParameter("@testPartId", testPartId));
            
            try
            {
                // Only the first result table of the returned data set is used.
                dt = db.GetDataSetRows("sp_GetTasTestSessionQuestionsAllByTestSessionPartId", args).Tables[0];
            }
            catch (Exception ex)
            {
                DataLayerDb.log.Error(string.Format("sp_GetTasTestSessionQuestionsAllByTestSessionPartId failed! testSessionId={0}, testPartId={1}",
                    testSessionId.ToString(), testPartId.ToString()), ex);
            }
            finally
            {
                // Closing in finally releases the connection whether the procedure succeeded or
                // threw.
                db.CloseConnection();
            }

            DataLayerDb.log.Debug(sw.EndTick("DataLayerDb.GetTestSessionQuestionsAll(" + testPartId.ToString() + ") took: "));

            return dt;
        }

        /// <summary>
        /// Builds a session question from one result row. It first loads the question definition by
        /// id and version, then copies the session-specific columns onto it and attaches the stored
        /// answers. Any exception thrown here, for example by Enum.Parse, propagates to the calling
        /// getter, whose catch logs it and returns null.
        /// </summary>
        public TestSessionQuestion GetTestSessionQuestionFromDataRow(DataRow row, SerializeOptions options)
        {
            Guid question_id = CommonHelper.GetGuid(row["questionId"]);
            int question_version = CommonHelper.GetInt(row["version"], -1);

            // SerializeOptions.NoCache is passed here instead of the caller's options, so the
            // question definition is loaded with that setting on every call.
            Question aQ = GetQuestion(question_id, question_version, SerializeOptions.NoCache);
            Veldabex.BizObjects.Tas.Tests.TestSessionQuestion tsq = TestSessionQuestion.New(aQ);
            tsq.TopicId = CommonHelper.GetGuid(row["topicId"]);
            tsq.TestPartId = CommonHelper.GetGuid(row["testPartId"]);
            tsq.SubjectGroupId = CommonHelper.GetGuid(row["subjectGroupId"]);
            tsq.IndexWithinPart = CommonHelper.GetInt(row["questionIndexWithinPart"]);
            tsq.UnsortedQuestionIndexWithinPart = CommonHelper.GetInt(row["unsortedQuestionIndexWithinPart"]);
            tsq.Attempts = CommonHelper.GetInt(row["attempts"]);
            tsq.IsCorrectlyAnswered = CommonHelper.GetBool(row["answeredCorrectly"]);
            tsq.Marked = CommonHelper.GetBool(row["marked"], false);
            // A database null becomes an empty string. SaveTestSessionQuestion leaves out @notes
            // when Notes is empty, so an empty note is written back as an absent parameter.
            tsq.Notes = (row["notes"] != DBNull.Value) ? row["notes"].ToString() : string.Empty;
            // The column text is parsed with Enum.Parse, which accepts either a member name or its
            // numeric value as text. SaveTestSessionQuestion writes (int)tsq.State, so a stored
            // value such as "2" maps back to that member. An empty or unknown value throws
            // ArgumentException.
            tsq.State = (TestSessionQuestion.QuestionState)Enum.Parse(typeof(TestSessionQuestion.QuestionState), row["state"].ToString());
            
            // set answers:
            Dictionary<Guid, List<Answer>> dictAnswers = Question.AnswersFromXml(row["answerXml"] != DBNull.Value ? row["answerXml"].ToString() : string.Empty);
            // Dictionary of answers keyed by Guid, parsed from the stored XML. A null column is
            // passed as an empty string.
            tsq.Question.SetAnswers(dictAnswers);

            return tsq;
        }


        /// <summary>
        /// Looks up one question of a session by question id. The result is null when the procedure
        /// returns a non-zero code or throws. When several rows match, only the first is mapped.
        /// </summary>
        public override TestSessionQuestion GetTestSessionQuestion(Guid testsession_id, Guid question_id, SerializeOptions options)
        {

            DataLayerDb.log.Debug("DataLayerDb.GetTestSessionQuestion(" + testsession_id.ToString() + ", " + question_id.ToString() + ") started...");
            WELRODOR.Utils.StopWatch sw = new WELRODOR.Utils.StopWatch();

            DbAccess db = new DbAccess();
            TestSessionQuestion tsq = null;
            List<SqlParameter> args = new List<SqlParameter>();

            args.Add(new SqlParameter("@testSessionId", testsession_id));
            args.Add(new SqlParameter("@questionId", question_id));

            try
            {
                DataSet ds = null;
                // This overload fills the data set through the out parameter and returns a status
                // code; only 0 leads to mapping. If the code is 0 but the table has no rows,
                // Rows[0] throws, the catch logs it and null is returned.
                if (db.GetDataSetRows(out ds, "sp_GetTasTestSessionQuestionByTestSessionId", args) == 0)
                {
                    tsq = GetTestSessionQuestionFromDataRow(ds.Tables[0].Rows[0], options);
                }
            }
            catch (Exception ex)
            {
                DataLayerDb.log.Error(string.Format("sp_GetTasTestSessionQuestionByTestSessionId failed! testSessionId={0}, questionId={1}",
                    testsession_id.ToString(), question_id.ToString()), ex);
            }
            finally
            {
                db.CloseConnection();
            }

            DataLayerDb.log.Debug(sw.EndTick("DataLayerDb.GetTestSessionQuestion(" + testsession_id.ToString() + ", " + question_id.ToString() + ") " + " took: "));

            return tsq;
        }

        /// <summary>
        /// Same lookup as GetTestSessionQuestion, with the part id as an additional key so the
        /// match is limited to one part of the session.
        /// </summary>
        public TestSessionQuestion GetTestSessionQuestionByPartId(Guid testsession_id, Guid testsessionpart_id, Guid question_id, SerializeOptions options)
        {

            // The log text uses "BypartId" while the timing message below uses "ByPartId", so
            // searching the log for one spelling misses the other.
            DataLayerDb.log.Debug("DataLayerDb.GetTestSessionQuestionBypartId(" + testsessionpart_id.ToString() + ", " + question_id.ToString() + ") started...");
            WELRODOR.Utils.StopWatch sw = new WELRODOR.Utils.StopWatch();

            DbAccess db = new DbAccess();
            TestSessionQuestion tsq = null;
            List<SqlParameter> args = new List<SqlParameter>();

            args.Add(new SqlParameter("@testSessionId", testsession_id));
            args.Add(new SqlParameter("@testPartId", testsessionpart_id));
            args.Add(new SqlParameter("@questionId", question_id));

            try
            {
                DataSet ds = null;
                if (db.GetDataSetRows(out ds, "sp_GetTasTestSessionQuestionByTestPartId", args) == 0)
                {
                    tsq = GetTestSessionQuestionFromDataRow(ds.Tables[0].Rows[0], options);
                }
            }
            catch (Exception ex)
            {
                DataLayerDb.log.Error(string.Format("sp_GetTasTestSessionQuestionByTestPartId failed! testsessionId={0}, partId={1}, questionId={2}",
                    testsession_id.ToString(), testsessionpart_id.ToString(), question_id.ToString()), ex);
            }
            finally
            {
                db.CloseConnection();
            }

            DataLayerDb.log.Debug(sw.EndTick("DataLayerDb.GetTestSessionQuestionByPartId(" + testsessionpart_id.ToString() + ", " + question_id.ToString() + ") " + " took: "));

            return tsq;
        }

        public TestSessionQuestion GetTestSessionQuestionByIndexWithinPart(Guid testsession_id, Guid testsessionpart_id, int questionIndexWithinPart, SerializeOptions options)
        {

            DataLayerDb.log.Debug("DataLayerDb.GetTestSessionQuestionByIndexWithinPart(" + testsessionpart_id.ToString() + ", " + questionIndexWithinPart.ToString() + ") started...");
            WELRODOR.Utils.StopWatch sw = new WELRODOR.Utils.StopWatch();

            DbAccess db = new DbAccess();
            TestSessionQuestion tsq = null;
            List<SqlParameter> args = new List<SqlParameter>();

            args.Add(new SqlParameter("@testSessionId", testsession_id));
            args.Add(new SqlParameter("@testPartId", testsessionpart_id));
            args.Add(new SqlParameter("@indexWithinPart", questionIndexWithinPart));

            try
            {
                DataSet ds = null;
                if (db.GetDataSetRows(out ds, "sp_GetTasTestSessionQuestionByIndexWithinPart", args) == 0)
                {
                    tsq = GetTestSessionQuestionFromDataRow(ds.Tables[0].Rows[0], options);
                }
            }
            catch (Exception ex)
            {
                DataLayerDb.log.Error(string.Format("sp_GetTasTestSessionQuestionByIndexWithinPart failed! testsessionId={0}, partId={1}, questionIndexWithinPart={2}",
                    testsession_id.ToString(), testsessionpart_id.ToString(), questionIndexWithinPart.ToString()), ex);
            }
            finally
            {
                db.CloseConnection();
            }

            DataLayerDb.log.Debug(sw.EndTick("DataLayerDb.GetTestSessionQuestionByIndexWithinPart(" + testsessionpart_id.ToString() + ", " + questionIndexWithinPart.ToString() + ") " + " took: "));

            return tsq;
        }

        /// <summary>
        /// Writes one question's session state and returns true if the write succeeded, either on
        /// the first try or on the corrected retry. It returns false without touching the database
        /// when the question is null or either id is Guid.Empty. The retry path can change
        /// tsq.TopicId and tsq.SubjectGroupId on the caller's object, and those changes stay even
        /// when the retry also fails.
        /// </summary>
        public bool SaveTestSessionQuestion(Veldabex.BizObjects.Tas.Tests.TestSessionQuestion tsq, Guid tsId, Guid tspId, SerializeOptions options = null)
        {
            if (tsq == null)
                return false;
            if (tsId == Guid.Empty)
                return false;
            if (tspId == Guid.Empty)
                return false;


            // A missing index becomes -1. The error is logged, but the save still goes ahead and
            // writes -1.
            int qIndex = tsq.IndexWithinPart ?? -1;
            if (qIndex == -1)
                DataLayerDb.log.Error("QuestionIndex of tsq " + tsq.Id.ToString() + " is not set!");

            // answeredCorrectly is sent as one of three values: -1 when there are no answers or
            // correctness is unknown, otherwise 1 or 0. For example, two answers with
            // IsCorrectlyAnswered false give 0, and zero answers with IsCorrectlyAnswered true
            // give -1.
            int answeredCount = tsq.Question.GetAnswerCount();
            int answeredCorrectly = -1;
            if (answeredCount > 0)
            {
                if (tsq.IsCorrectlyAnswered != null)
                    answeredCorrectly = (bool)tsq.IsCorrectlyAnswered ? 1 : 0;
            }

            // An empty XML string means the @answerXml parameter is not sent at all (see the check
            // below).
            string answerXml = Question.AnswersToXml(tsq.Question.GetAnswers());

            DbAccess db = new DbAccess();
            bool bContainsError = false;

            // 1. parameter for call (may be needed for repeated call because of error initial call fails)
            List<SqlParameter> args = new List<SqlParameter>();
            args.Add(new SqlParameter("@testSessionId", tsId));
            args.Add(new SqlParameter("@testPartId", tspId));
            args.Add(new SqlParameter("@questionId", tsq.Id));
            args.Add(new SqlParameter("@version", tsq.Question.Version));
            args.Add(new SqlParameter("@questionIndexWithinPart", qIndex));
            args.Add(new SqlParameter("@answeredCount", answeredCount));
            args.Add(new SqlParameter("@answeredCorrectly", answeredCorrectly));
            args.Add(new SqlParameter("@topicId", tsq.TopicId));
            args.Add(new SqlParameter("@subjectGroupId", tsq.SubjectGroupId));
            args.Add(new SqlParameter("@unsortedQuestionIndexWithinPart", tsq.UnsortedQuestionIndexWithinPart));
            // @attempts, @notes and @answerXml are only added when they have a value, so the
            // procedure receives the call without those parameters when they are unset.
            if (tsq.Attempts != null)
            {
                args.Add(new SqlParameter("@attempts", tsq.Attempts));
            }
            args.Add(new SqlParameter("@marked", tsq.Marked));
            args.Add(new SqlParameter("@state", (int)tsq.State));
            if (tsq.Notes != string.Empty)
            {
                args.Add(new SqlParameter("@notes", tsq.Notes));
            }

            if (answerXml != string.Empty)
            {
                args.Add(new SqlParameter("@answerXml", answerXml));
            }

            try
            {
                // The return code is only logged and not checked. The save counts as failed only
                // if Execute throws.
                int ret = db.Execute("sp_SaveTasTestSessionQuestion", args);
                // In this format string, {1} is the return code and {0} is the XML. The stack
                // trace is captured only when answers were written.
                DataLayerDb.log.DebugFormat("ret={1}, Answers saved ({0}), stack {2}", answerXml, ret, string.IsNullOrEmpty(answerXml) ? "" : Environment.StackTrace);
            }
            catch (Exception ex)
            {
                // This is logged as a warning rather than an error because a repair and retry
                // follows. The message uses the raw IndexWithinPart, which may be null, not
                // qIndex.
                DataLayerDb.log.Warn(string.Format("sp_SaveTasTestSessionQuestion failed! testSessionId={0}, testPartId={1}, questionId={2}, qIndex={3}",
                    tsId.ToString(), tspId.ToString(), tsq.Id.ToString(), tsq.IndexWithinPart), ex);
                bContainsError = true;
            }
            finally
            {
                db.CloseConnection();
            }

            // The repair path runs only after an exception. It checks the topic reference first,
            // then makes the subject group agree with that topic. Only the topic and subject group
            // are corrected; other causes of failure lead to the error below and a false result.
            if (bContainsError)
            {
                bool bTestResolveError = false;

                QuestionCategoryTopic topic = null;
                if (tsq.TopicId != Guid.Empty)
                {
                    // The "as" cast gives null both when no category is found and when the
                    // category is not a QuestionCategoryTopic. In either case the topic id is
                    // cleared.
                    topic = GetQuestionCategory(tsq.TopicId, new SerializeOptions(false, 0)) as QuestionCategoryTopic;

                    if (topic == null)
                    {
                        DataLayerDb.log.WarnFormat("  QuestionCategoryTopic for tsq.TopicID={0} not found! Set to NULL.", tsq.TopicId);
                        tsq.TopicId = Guid.Empty;
                        bTestResolveError = true;
                    }
                }
                // If TopicId is already empty, topic stays null, so any non-empty SubjectGroupId
                // is cleared. If the topic belongs to subject group X but tsq holds Y, tsq is
                // changed to X.
                if (tsq.SubjectGroupId != Guid.Empty)
                {
                    if (topic == null || topic.SubjectGroup == null)
                    {
                        DataLayerDb.log.Warn("  Set tsq.SubjectGroupID to NULL, because Topic not found or SubjectGroup of Topic not set!");
                        tsq.SubjectGroupId = Guid.Empty;
                        bTestResolveError = true;
                    }
                    else if (tsq.SubjectGroupId != topic.SubjectGroup.Id)
                    {
                        DataLayerDb.log.WarnFormat("  Set tsq.SubjectGroupID to Topic.SubjectGroupId({0}) because old value {1} is invalid!", tsq.SubjectGroupId.ToString(), topic.SubjectGroup.Id.ToString());
                        tsq.SubjectGroupId = topic.SubjectGroup.Id;
                        bTestResolveError = true;
                    }
                }

                // A retry happens only if at least one id was changed. Otherwise a retry would
                // send the same values again, so the method logs an error and returns false.
                if (bTestResolveError)
                {
                    DataLayerDb.log.Warn("Saving corrected tasTestSessionQuestion again.");

                    // The parameter list is rebuilt so the retry sends the corrected TopicId and
                    // SubjectGroupId. All other values are the same as in the first call.
                    args = new List<SqlParameter>();
                    args.Add(new SqlParameter("@testSessionId", tsId));
                    args.Add(new SqlParameter("@testPartId", tspId));
                    args.Add(new SqlParameter("@questionId", tsq.Id));
                    args.Add(new SqlParameter("@version", tsq.Question.Version));
                    args.Add(new SqlParameter("@questionIndexWithinPart", qIndex));
                    args.Add(new SqlParameter("@answeredCount", answeredCount));
                    args.Add(new SqlParameter("@answeredCorrectly", answeredCorrectly));
                    args.Add(new SqlParameter("@topicId", tsq.TopicId));
                    args.Add(new SqlParameter("@subjectGroupId", tsq.SubjectGroupId));
                    args.Add(new SqlParameter("@unsortedQuestionIndexWithinPart", tsq.UnsortedQuestionIndexWithinPart));
                    if (tsq.Attempts != null)
                    {
                        args.Add(new SqlParameter("@attempts", tsq.Attempts));
                    }
                    args.Add(new SqlParameter("@marked", tsq.Marked));
                    args.Add(new SqlParameter("@state", (int)tsq.State));
                    if (tsq.Notes != string.Empty)
                    {
                        args.Add(new SqlParameter("@notes", tsq.Notes));
                    }

                    if (answerXml != string.Empty)
                    {
                        args.Add(new SqlParameter("@answerXml", answerXml));
                    }

                    // This parameter is sent only on the retry and marks the saved row with the
                    // ErrorMustBeSolved reason.
                    args.Add(new SqlParameter("@createdReason_id", (int)TestSession.ResultCreatedReasonType.ErrorMustBeSolved));

                    try
                    {
                        db.Execute("sp_SaveTasTestSessionQuestion", args);
                        // bContainsError is cleared only when the retry completes without
                        // throwing.
                        bContainsError = false;
                    }
                    catch (Exception ex)
                    {
                        DataLayerDb.log.Error(string.Format("sp_SaveTasTestSessionQuestion failed again! testSessionId={0}, testPartId={1}, questionId={2}, qIndex={3}", tsId.ToString(), tspId.ToString(), tsq.Id.ToString(), tsq.IndexWithinPart), ex);
                    }
                    finally
                    {
                        db.CloseConnection();
                    }
                }
                else
                {
                    DataLayerDb.log.Error("TasTestSessionQuestion could not be corrected! Previous mistake in sp_SaveTasTestSessionQuestion could not be resolved!");
                }
            }

            return !bContainsError;
        }


        /// <summary>
        /// Writes the statistics of a session in a fixed order: session row, per-question rows,
        /// per-question totals and per-choice rows, then a commit, then the user's test status.
        /// Exceptions from sp_SaveTasStatsTestSession and from the sp_UpdateTasStatsQuestions block
        /// are not caught and reach the caller, which skips every later step. Failures of the other
        /// calls are logged and the method continues.
        /// </summary>
        public void SaveTestSessionStatistics(TestSession ts)
        {
            if (ts == null)
                return;

            // One DbAccess instance is used for every call below, and CloseConnection is called
            // after each one.
            DbAccess db = new DbAccess();
            List<SqlParameter> args = new List<SqlParameter>();
            // passed stays null for a session without questions, and Evaluate is only called when
            // there are questions. Modes ordered at or after Training1 always count as passed;
            // other modes use the result of Passed().
            int? passed = null;
            if (ts.GetQuestionCount() > 0)
            {
                ts.Evaluate();
                if (ts.Mode >= TestSession.TestSessionMode.Training1)
                    passed = 1;
                else
                {
                    passed = ts.Passed() ? 1 : 0;
                }
            }
            int visible = 1;
            // visible is 0 only for an Exam session whose SaveStatisticalInformations flag is
            // false.
            if (!ts.SaveStatisticalInformations && ts.Mode == TestSession.TestSessionMode.Exam)
                visible = 0;

            args = new List<SqlParameter>();
            args.Add(new SqlParameter("@testsession_id", ts.Id));
            args.Add(new SqlParameter("@test_id", ts.TestId));
            args.Add(new SqlParameter("@test_version", ts.TestVersion));
            args.Add(new SqlParameter("@user_id", ts.UserId));
            if (passed == null)
                args.Add(new SqlParameter("@passed", DBNull.Value));
            else 
                args.Add(new SqlParameter("@passed", (int)passed));
            // When the session has no end date, DatabaseTime is stored instead.
            args.Add(new SqlParameter("@endDate", ts.EndDate ?? DatabaseTime));
            args.Add(new SqlParameter("@pctQuestions", ts.GetScoringPercentage()));
            args.Add(new SqlParameter("@visible", visible));
            try
            {
                db.Execute("sp_SaveTasStatsTestSession", args);
            }
            finally
            {
                db.CloseConnection();
            }

            // i is the sort order. It is incremented only inside the mode check below. For
            // example, in Undefined mode every question row is written with sortOrder 0.
            int i = 0;
            foreach (TestSessionPart tsp in ts.Parts)
            {
                foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                {
                    // correct is 1 only when the question is in the Answered state and
                    // IsCorrectlyAnswered is true. Every other state writes 0.
                    int correct = 0;
                    if (tsq.State == TestSessionQuestion.QuestionState.Answered)
                    {
                        if ((bool)tsq.IsCorrectlyAnswered)
                            correct = 1;
                    }

                    args = new List<SqlParameter>();
                    args.Add(new SqlParameter("@testsession_id", ts.Id));
                    args.Add(new SqlParameter("@testpart_id", tsq.TopicId));
                    args.Add(new SqlParameter("@question_id", tsq.Id));
                    args.Add(new SqlParameter("@correct", correct));
                    args.Add(new SqlParameter("@sortOrder", i));

                    try
                    {
                        db.Execute("sp_SaveTasStatsTestSessionQuestions", args);
                    }
                    catch (Exception ex)
                    {
                        DataLayerDb.log.Warn(string.Format("sp_SaveTasStatsTestSessionQuestions failed! testSessionId={0}, testPartId={1}, questionId={2}",
                            ts.Id.ToString(), tsq.TopicId.ToString(), tsq.Id.ToString()), ex);
                    }
                    finally
                    {
                        db.CloseConnection();
                    }


                    // Question-wide totals and per-choice rows are written only for a defined
                    // mode. For Exam, they are also written only when SaveStatisticalInformations
                    // is set.
                    if (ts.Mode != TestSession.TestSessionMode.Undefined)
                    {
                        if (ts.Mode != TestSession.TestSessionMode.Exam || ts.SaveStatisticalInformations)
                        {
                            args = new List<SqlParameter>();
                            args.Add(new SqlParameter("@question_id", tsq.Id));
                            args.Add(new SqlParameter("@name_resource_id", DBNull.Value));
                            args.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                            args.Add(new SqlParameter("@correct", correct));

                            try
                            {
                                int ret = db.Execute("sp_UpdateTasStatsQuestions", args);
                                if (ret == 2)// "2" means, that the question does not exist in the statistical column
                                {
                                    args = new List<SqlParameter>();
                                    args.Add(new SqlParameter("@question_id", tsq.Id));
                                    // A new resource holding the question name is created before
                                    // the second call, so the newly added statistics row can refer
                                    // to it through @name_resource_id.
                                    Guid statsQuestionName_id = Guid.NewGuid();
                                    CreateResources(statsQuestionName_id, tsq.Question.Name);
                                    args.Add(new SqlParameter("@name_resource_id", statsQuestionName_id));
                                    args.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                                    args.Add(new SqlParameter("@correct", correct));

                                    db.Execute("sp_UpdateTasStatsQuestions", args);
                                }
                            }
                            finally
                            {
                                db.CloseConnection();
                            }

                            // update elements (Choice, Braces)
                            Stack questions = new Stack();
                            questions.Push(tsq.Question);
                            while (questions.Count > 0)
                            {
                                foreach (QuestionElement qe in ((Question)questions.Pop()).QuestionElements)
                                {
                                    if (qe is Question)
                                        questions.Push(qe as Question);

                                    if (qe is QuestionPartChoice)
                                    {
                                        QuestionPartChoice qpc = qe as QuestionPartChoice;

                                        // j is the 1-based position of the answer part within its
                                        // choice part. For example, the third answer part is sent
                                        // with @answer_index 3.
                                        int j = 0;
                                        foreach (AnswerPartChoice ac in qpc.AnswerParts)
                                        {
                                            j++;
                                            int selected = 0;
                                            // selected becomes 1 if any given answer points to
                                            // this answer part.
                                            foreach (AnswerChoice answ in qpc.Answers)
                                            {
                                                if (answ.AnswerPartId == ac.Id)
                                                    selected = 1;
                                            }
                                            bool isCorrectAnswer = false;
                                            // Correctness comes from the first choice
                                            // specification whose answer points to this answer
                                            // part. If there is no such specification, the part is
                                            // recorded as not correct.
                                            foreach (AnswerSpecification as1 in qpc.AnswerSpecifications)
                                            {
                                                if (as1 is AnswerChoiceSpecification)
                                                {
                                                    AnswerChoiceSpecification acs = (AnswerChoiceSpecification)as1;
                                                    if (acs.Answer is AnswerChoice)
                                                    {
                                                        AnswerChoice answ = (AnswerChoice)acs.Answer;
                                                        if (answ.AnswerPartId == ac.Id)
                                                        {
                                                            isCorrectAnswer = acs.IsCorrectAnswer(answ);
                                                            break;
                                                        }
                                                    }
                                                }
                                            }

                                            args = new List<SqlParameter>();
                                            args.Add(new SqlParameter("@testsession_id", ts.Id));
                                            args.Add(new SqlParameter("@question_id", tsq.Id));
                                            args.Add(new SqlParameter("@questionpart_id", qpc.Id));
                                            args.Add(new SqlParameter("@answerpart_id", ac.Id));
                                            args.Add(new SqlParameter("@selected", selected));
                                            args.Add(new SqlParameter("@answer_index", j));
                                            args.Add(new SqlParameter("@answer_correct", isCorrectAnswer ? 1 : 0));

                                            try
                                            {
                                                // A failure is logged, and the loop continues with
                                                // the next answer part.
                                                db.Execute("sp_UpdateTasStatsQuestionsChoice", args);
                                            }
                                            catch (Exception ex)
                                            {
                                                DataLayerDb.log.Warn(string.Format("sp_UpdateTasStatsQuestionsChoice failed! testSessionId={0}, questionpart_id={1}, questionId={2}",
                                                ts.Id.ToString(), qpc.Id.ToString(), tsq.Id.ToString()), ex);
                                            }
                                            finally
                                            {
                                                db.CloseConnection();
                                            }

                                        }
                                    }
                                }
                            }// end elements
                            i++;
                        }
                    }
                }
            }

            // The commit runs once, after all rows have been written. If it fails, it is logged
            // and the user status is still updated.
            args = new List<SqlParameter>();
            args.Add(new SqlParameter("@testsession_id", ts.Id));
            try
            {
                db.Execute("sp_CommitTestStats", args);
            }
            catch (Exception ex)
            {
                DataLayerDb.log.Warn(string.Format("sp_CommitTestStats failed! testSessionId={0}", ts.Id.ToString()), ex);
            }
            finally
            {
                db.CloseConnection();
            }

            // update base test of user in UserTestStatus
            UpdateUserTestStatus(ts.UserId, ts.TestId, ts.Id, passed, ts.GetScoringPercentage());
        }
    }
}
