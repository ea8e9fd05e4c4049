/*
 * Persists test sessions, their statistics and question categories to SQL Server through stored
 * procedures. Each procedure call gets its own SqlParameter list and runs through a DbAccess whose
 * connection is closed in a finally block or disposed by a using block. SaveTestSession serializes
 * the session to XML, which may be compressed, and writes the session row with one immediate retry
 * and a fallback without a module id. It then saves each session question and updates
 * DataLayerCache. SaveMissingTestSessionStatistics walks every part, question and nested
 * sub-question to write per-question and per-choice rows, then commits them once per session.
 * SaveQuestionCategory writes a category, the extra rows for its subtype and its question links,
 * then recurses into its children while reporting progress against the shared _progressCount and
 * _maxProgressCount fields.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Web.Configuration;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.DataAccess;
using System;
using System.Xml;
using System.IO;
using System.Diagnostics;
using Veldabex.Core;
using WELRODOR.Utils;
using log4net;

namespace Veldabex.BizObjects.Tas.DataLayers
{
    public partial class DataLayerDb : DataLayer
    {
        #region SaveTestSession...
        /// <summary>
        /// Fügt die Statistischen Daten für die informationen ein welche noch fehlen
        /// </summary>
        public void SaveMissingTestSessionStatistics(TestSession ts)
        {
            //Check if we have a TestSession
            if (ts == null)
                return;

            // One DbAccess serves every procedure call in this method, and its connection is
            // closed in a finally block after each call.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();

            // sortOrder only advances at the end of the non-training branch, so questions skipped
            // by either continue keep the current value. Example with three questions, where the
            // first call returns 3: the questions get 0, 0 and 1.
            int sortOrder = 0;

            foreach (TestSessionPart testPart in ts.Parts)
            {
                foreach (TestSessionQuestion tsq in testPart.SessionQuestions)
                {
                    //Is the question corrct?
                    int isCorrect = 0;
                    // isCorrect is 1 only when the question is Answered and IsCorrectlyAnswered is
                    // true. Every other state stores 0.
                    if (tsq.State == TestSessionQuestion.QuestionState.Answered)
                    {
                        if (tsq.IsCorrectlyAnswered.Value == true)
                            isCorrect = 1;
                    }

                    //tasStats_testSessionQuestions
                    param = new List<SqlParameter>();
                    param.Add(new SqlParameter("@testsession_id", ts.Id));
                    param.Add(new SqlParameter("@testpart_id", tsq.TopicId));
                    param.Add(new SqlParameter("@question_id", tsq.Id));
                    param.Add(new SqlParameter("@correct", isCorrect));
                    param.Add(new SqlParameter("@sortOrder", sortOrder));

                    try
                    {
                        // A return value of 3 skips everything else for this question: the
                        // question statistics, the choice statistics and the sortOrder increment.
                        // An exception is only logged, and processing goes on to the question
                        // statistics.
                        if (dbAccess.Execute("sp_SaveTasStatsTestSessionQuestions", param) == 3)
                            continue;
                    }
                    catch (Exception ex)
                    {
                        log.Warn(string.Format("sp_SaveTasStatsTestSessionQuestions failed! testSessionId={0}, testPartId={1}, questionId={2}",
                            ts.Id.ToString(), tsq.TopicId.ToString(), tsq.Id.ToString()), ex);
                    }
                    finally
                    {
                        dbAccess.CloseConnection();
                    }

                    //tasStats_Questions
                    if (ts.Mode != TestSession.TestSessionMode.Training)
                    {
                        // Training sessions write only the session-question row. Exam sessions
                        // also stop here unless SaveStatisticalInformations is set, while other
                        // modes always continue.
                        if (ts.Mode == TestSession.TestSessionMode.Exam && !ts.SaveStatisticalInformations)
                            continue;

                        param = new List<SqlParameter>();
                        param.Add(new SqlParameter("@question_id", tsq.Id));
                        // The first attempt passes no name resource. A name resource is created
                        // only when the procedure answers with 2, and the call is then repeated
                        // with it.
                        param.Add(new SqlParameter("@name_resource_id", System.DBNull.Value));
                        param.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                        param.Add(new SqlParameter("@correct", isCorrect));

                        // This try has no catch, so an exception from sp_UpdateTasStatsQuestions
                        // leaves the whole method after closing the connection. Later questions
                        // and sp_CommitTestStats are then not run.
                        try
                        {
                            if (dbAccess.Execute("sp_UpdateTasStatsQuestions", param) == 2)
                            {
                                //tasStats_Questions
                                param = new List<SqlParameter>();
                                param.Add(new SqlParameter("@question_id", tsq.Id));
                                // The resource is created with the question name before the second
                                // call refers to its id.
                                Guid name_resource_id = Guid.NewGuid();
                                CreateResources(name_resource_id, tsq.Question.Name);
                                param.Add(new SqlParameter("@name_resource_id", name_resource_id));
                                param.Add(new SqlParameter("@questiontype_id", (int)tsq.Question.Type));
                                param.Add(new SqlParameter("@correct", isCorrect));

                                dbAccess.Execute("sp_UpdateTasStatsQuestions", param);
                            }
                        }
                        finally
                        {
                            dbAccess.CloseConnection();
                        }

                        //Fragen und Unterfragen durchsuchen
                        Stack<Question> stack = new Stack<Question>();

                        // An explicit stack gives a depth-first walk over the question and any
                        // Question elements nested in it. Choice parts at every depth are recorded
                        // under the outer tsq.Id.
                        stack.Push(tsq.Question);
                        while (stack.Count > 0)
                        {
                            // Each popped question's elements are scanned in order. Nested
                            // questions are pushed and handled after the current element list is
                            // finished.
                            foreach (QuestionElement qe in stack.Pop().QuestionElements)
                            {
                                if (qe is Question)
                                    stack.Push(qe as Question);

                                if (qe is QuestionPartChoice)
                                {
                                    QuestionPartChoice qpc = qe as QuestionPartChoice;

                                    // partIndex is 1-based because it is incremented before use,
                                    // so the first answer part is stored with @answer_index 1.
                                    int partIndex = 0;
                                    foreach (AnswerPartChoice ap in qpc.AnswerParts)
                                    {
                                        partIndex++;

                                        //Is the Answerpart selected ?
                                        int answered = 0;
                                        // answered becomes 1 if any answer of this part references
                                        // the answer part's Id. Several matching answers still
                                        // give 1.
                                        foreach (Answer answer in qpc.Answers)
                                        {
                                            if ((answer as AnswerChoice).AnswerPartId == ap.Id)
                                            {
                                                answered = 1;
                                            }
                                        }

                                        //For the AnswerPart find the correct AnswerChoice
                                        bool correct = false;
                                        // The first choice specification whose answer refers to
                                        // this answer part decides correct through
                                        // IsCorrectAnswer. If none matches, correct stays false.
                                        foreach (AnswerSpecification answerSpec in qpc.AnswerSpecifications)
                                        {
                                            if (answerSpec is AnswerChoiceSpecification)
                                            {
                                                AnswerChoiceSpecification choiceSpec = (AnswerChoiceSpecification)answerSpec;

                                                if (choiceSpec.Answer is AnswerChoice)
                                                {
                                                    AnswerChoice ansChoice = (AnswerChoice)choiceSpec.Answer;

                                                    if (ansChoice.AnswerPartId == ap.Id)
                                                    {
                                                        correct = choiceSpec.IsCorrectAnswer(ansChoice);
                                                        break;
                                                    }
                                                }
                                            }
                                        }

                                        param = new List<SqlParameter>();
                                        param.Add(new SqlParameter("@testsession_id", ts.Id));
                                        param.Add(new SqlParameter("@question_id", tsq.Id));
                                        param.Add(new SqlParameter("@questionpart_id", qpc.Id));
                                        param.Add(new SqlParameter("@answerpart_id", ap.Id));
                                        param.Add(new SqlParameter("@selected", answered));
                                        param.Add(new SqlParameter("@answer_index", partIndex));
                                        param.Add(new SqlParameter("@answer_correct", correct));

                                        try
                                        {
                                            // A failing choice row is logged, and the loop
                                            // continues with the next answer part.
                                            dbAccess.Execute("sp_UpdateTasStatsQuestionsChoice", param);
                                        }
                                        catch (Exception ex)
                                        {
                                            log.Warn(string.Format("sp_UpdateTasStatsQuestionsChoice failed! testSessionId={0}, questionpart_id={1}, questionId={2}",
                                                ts.Id.ToString(), qpc.Id.ToString(), tsq.Id.ToString()), ex);
                                        }
                                        finally
                                        {
                                            dbAccess.CloseConnection();
                                        }
                                    }
                                }
                            }
                        }

                        sortOrder++;
                    }
                }
            }

            //tasStats_TestSessions
            param = new List<SqlParameter>();
            // Runs once after both loops have finished, regardless of logged failures of single
            // rows. Its own failure is only logged.
            param.Add(new SqlParameter("@testsession_id", ts.Id));

            try
            {
                dbAccess.Execute("sp_CommitTestStats", param);
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("sp_CommitTestStats failed! testSessionId={0}",
                    ts.Id.ToString()), ex);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Erzeugt/aktualisiert die TestSessions für die Gruppentests	
        /// </summary>
        public void ProceedTestSessions(Guid module_id, Guid test_id, Guid testelement_id)
        {
            // Hands module, test and test element ids to sp_ApplyTasProceedTestSessions.
            // Exceptions reach the caller after the connection is closed.
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@module_id", module_id));
            param.Add(new SqlParameter("@test_id", test_id));
            param.Add(new SqlParameter("@testelement_id", testelement_id));

            try
            {
                dbAccess.Execute("sp_ApplyTasProceedTestSessions", param);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Returns the ids of the active sessions of a group test. On any error it logs and returns
        /// the ids read so far, so the result is never null but may be empty or partial.
        /// </summary>
        public List<Guid> GetGroupTestsActiveTestSessions(Guid module_id, Guid test_id)
        {
            List<Guid> ret = new List<Guid>();

            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@module_id", module_id));
            param.Add(new SqlParameter("@test_id", test_id));

            try
            {
                SqlDataReader dr = dbAccess.GetDataRows("sp_GetGroupTestsActiveTestSessions", param);

                while (dr.Read())
                {
                    // Rows for which CommonHelper.GetGuid yields Guid.Empty are left out of the
                    // result.
                    Guid id = CommonHelper.GetGuid(dr["id"].ToString());
                    if (id != Guid.Empty)
                        ret.Add(id);
                }
            }
            catch (Exception ex)
            {
                log.Error(string.Format("GetGroupTestsActiveTestSessions failed! module_id={0}, test_id={1}",
                    module_id.ToString(), test_id.ToString()), ex);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return ret;
        }

        /// <summary>
        /// Writes the session row first, then its questions, then the cache. If the row cannot be
        /// written, the questions and the cache update are skipped in this call.
        /// </summary>
        public override void SaveTestSession(TestSession ts, SerializeOptions options)
        {
            log.Debug("DataLayerDb.SaveTestSession(" + ts.Id.ToString() + ") started...");


            // The StopWatch measures the whole save for the debug log at the end of the method.
            StopWatch stopWatch = new StopWatch();

            DbAccess dbAccess = new DbAccess();

            StringWriter sw = new StringWriter();
            XmlTextWriter xw = new XmlTextWriter(sw);

            // Logs the current stack trace whenever the session XML will include its session
            // questions.
            if(ts.SerializeXMLWithTestSessionQuestions)
            {
                log.InfoFormat("SaveTestSession TS is serialized with TSQs, Stack:{0}", System.Environment.StackTrace);
            }
            // Both writers are flushed so that sw.ToString() below returns the complete XML.
            ts.ToXml(xw, options);
            xw.Flush();
            sw.Flush();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@testSession_id", ts.Id));
            param.Add(new SqlParameter("@test_id", ts.TestId));
            param.Add(new SqlParameter("@test_version", ts.TestVersion));
            param.Add(new SqlParameter("@module_id", ts.ModuleId));
            param.Add(new SqlParameter("@eduOffer_id", ts.EduOfferId));
            param.Add(new SqlParameter("@user_id", ts.UserId));
            param.Add(new SqlParameter("@testSessionState", (int)ts.State));
            param.Add(new SqlParameter("@testPartIndex", ts.CurrentPartIndex));
            param.Add(new SqlParameter("@lastPing", DatabaseTime));
            param.Add(new SqlParameter("@timeLimit", ts.TimeLimit));

            // Active sessions store the current part's TimeLimit and paused ones its
            // PauseTimeLimit. Any other state, or a missing current part, stores null.
            if (ts.State == TestSession.TestSessionState.Active && ts.CurrentPart != null)
            {
                param.Add(new SqlParameter("@partTimeLimit", ts.CurrentPart.TimeLimit));
            }
            else if (ts.State == TestSession.TestSessionState.Paused && ts.CurrentPart != null)
            {
                param.Add(new SqlParameter("@partTimeLimit", ts.CurrentPart.PauseTimeLimit));
            }
            else
            {
                param.Add(new SqlParameter("@partTimeLimit", null)); //Null weil noch nicht geöffnet
            }

            byte[] zippedXMLData = null;

            if (CompressTestSessionXML)
            {
                // When CompressField returns null, @testSessionXmlBytes carries null and the check
                // below falls back to sending the plain XML.
                zippedXMLData = CompressField(sw.ToString());
                param.Add(new SqlParameter("@testSessionXmlBytes", zippedXMLData));
            }

            //check: is compression enabled and was compression successful? or is compression disabled in general?
            if (!CompressTestSessionXML || zippedXMLData == null)
            {
                param.Add(new SqlParameter("@testSessionXml", sw.ToString()));
            }
            else
            {
                param.Add(new SqlParameter("@testSessionXml", string.Empty)); //replace with empty string to save space
            }

            // An empty Guid for trainer or training is stored as null instead of Guid.Empty.
            if (ts.TrainerId != System.Guid.Empty)
                param.Add(new SqlParameter("@trainer_id", ts.TrainerId));
            else
                param.Add(new SqlParameter("@trainer_id", null)); //Grp-Variante

            if (ts.TrainingId != System.Guid.Empty)
                param.Add(new SqlParameter("@training_id", ts.TrainingId));
            else
                param.Add(new SqlParameter("@training_id", null)); //local training

            // Start and end dates are added only when they have values, so unset dates are not
            // passed to the procedure at all.
            if (ts.StartDate.HasValue)
                param.Add(new SqlParameter("@startDate", ts.StartDate));
            if (ts.EndDate.HasValue)
                param.Add(new SqlParameter("@endDate", ts.EndDate));

            // The writers are closed only after sw.ToString() has been read for every path above.
            xw.Close();
            sw.Close();

            // Sessions saved here are always marked with the Undefined creation reason.
            param.Add(new SqlParameter("@createdReason_id", (int)TestSessionCreatedReason.Undefined));

            try
            {
                // The inner try retries the procedure once, right away, with the same parameter
                // list. A second failure reaches the outer catch.
                try
                {
                    dbAccess.Execute("sp_SaveTasTestSession", param);
                }
                catch (Exception ex)
                {
                    log.Warn("Error in sp_SaveTasTestSession, probably just a key constraint issue, retrying", ex);
                    dbAccess.Execute("sp_SaveTasTestSession", param);
                }
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("sp_SaveTasTestSession failed twice! testSessionId={0}", ts.Id.ToString()), ex);

                // After two failures, a session that has a module id has that id cleared on the
                // passed object itself and is saved again recursively. That call does its own
                // retry, and because ModuleId is now empty, a further double failure rethrows.
                // Example: attempts one and two fail, ModuleId becomes empty, attempts three and
                // four run. The caller's object keeps the empty ModuleId.
                if (ts.ModuleId != System.Guid.Empty)
                {
                    ts.ModuleId = System.Guid.Empty;
                    SaveTestSession(ts, options);
                    // The recursive call has already saved the questions and updated the cache, so
                    // this frame must not repeat those steps.
                    return;
                }
                else
                    throw ex;
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            // IndexWithinPart is filled with the position in the part only where it is missing,
            // and the counter restarts at 0 for each part. Example: a part whose second question
            // already has index 5 ends with 0, 5 and 2.
            if (!options.WithoutQuestions)
            {
                foreach (TestSessionPart part in ts.Parts)
                {
                    int i = 0;
                    foreach (TestSessionQuestion tsq in part.SessionQuestions)
                    {
                        if (!tsq.IndexWithinPart.HasValue)
                            tsq.IndexWithinPart = i;

                        SaveTestSessionQuestion(tsq, ts.Id, part.Id, options);

                        i++;
                    }
                }
            }

            // The cache is updated only after the database writes have succeeded.
            DataLayerCache.Instance.UpdateTestSession(ts, options);

            log.Debug( stopWatch.EndTick("DataLayerDb.SaveTestSession(" + ts.Id.ToString() + ") took: "));
        }

        #endregion

        #region DeleteUnusedTestSessions...

        /// <summary>
        /// Returns the value from sp_DeleteUnusedTestSessionsPhysical. A negative result is
        /// reported as 0, and exceptions reach the caller after the connection is closed.
        /// </summary>
        public int DeleteUnusedTestSessionsPhysical()
        {
            log.Debug("DataLayerDb.DeleteUnusedTestSessions() started...");

            StopWatch stopWatch = new StopWatch();

            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();

            int ret;

            try
            {
                ret = dbAccess.Execute("sp_DeleteUnusedTestSessionsPhysical", param);
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            log.Debug( stopWatch.EndTick("DataLayerDb.DeleteUnusedTestSessions() took: "));

            return ret <= 0 ? 0 : ret;
        }

        #endregion

        #region old TestSessions

        /// <summary>
        /// Returns the first table of the result set for sessions older than ageDays. Exceptions
        /// are not caught here.
        /// </summary>
        public DataTable GetOldOpenTestSessions(int ageDays)
        {
            log.Debug("DataLayerDb.GetOldTestSessions() started...");

            StopWatch stopWatch = new StopWatch();

            DbAccess dbAccess = new DbAccess();
            DataTable dt = null;
            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@ageDays", ageDays));

            try
            {
                dt = dbAccess.GetDataSetRows("sp_GetOldOpenTestSessions", param).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            log.Debug( stopWatch.EndTick("DataLayerDb.GetOldTestSessions() took: "));

            return dt;
        }

        #endregion

        #region Stats

        /// <summary>
        /// Without a mandatorId, the procedure is called with no parameters at all.
        /// </summary>
        public DataTable GetClosedTestSessionsWithoutStats(Guid? mandatorId)
        {
            DbAccess dbAccess = new DbAccess();
            DataTable dt = null;

            List<SqlParameter> param = new List<SqlParameter>();

            if (mandatorId != null) { param.Add(new SqlParameter("@mandatorId", mandatorId)); };

            try
            {
                dt = dbAccess.GetDataSetRows("sp_GetClosedTestSessionsWithoutStats", param).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return dt;
        }

        /// <summary>
        /// The optional mandator filter works as in GetClosedTestSessionsWithoutStats, and the
        /// first result table is returned.
        /// </summary>
        public DataTable GetStatsTestSessionsWithMissingQuestionStats(Guid? mandatorId)
        {
            DbAccess dbAccess = new DbAccess();
            DataTable dt = null;

            List<SqlParameter> param = new List<SqlParameter>();

            if (mandatorId != null) { param.Add(new SqlParameter("@mandatorId", mandatorId)); };

            try
            {
                dt = dbAccess.GetDataSetRows("sp_GetStatsTestSessionsWithMissingQuestionStats", param).Tables[0];
            }
            finally
            {
                dbAccess.CloseConnection();
            }

            return dt;
        }

        #endregion

        #region TestSessionSorting

        /// <summary>
        /// Stores one question's position within its part of the given session. Exceptions reach
        /// the caller.
        /// </summary>
        public void UpdateTestSessionQuestionOrder(Guid testSessionId, Guid testPartId, Guid questionId, int questionIndexWithinPart)
        {
            DbAccess dbAccess = new DbAccess();

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@testSessionId", testSessionId));
            param.Add(new SqlParameter("@testPartId", testPartId));
            param.Add(new SqlParameter("@questionId", questionId));
            param.Add(new SqlParameter("@questionIndexWithinPart", questionIndexWithinPart));

            try
            {
                dbAccess.Execute("sp_UpdateTestSessionQuestionOrder", param);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        /// <summary>
        /// Calls sp_UnsortTestSessionPart for one part of one session. The connection is closed
        /// even when the call fails.
        /// </summary>
        public void UnSortTestPart(Guid testSessionId, Guid testPartId)
        {
            DbAccess dbAccess = new DbAccess();
            List<SqlParameter> param = new List<SqlParameter>();

            param.Add(new SqlParameter("@testSessionId", testSessionId));
            param.Add(new SqlParameter("@testPartId", testPartId));

            try
            {
                dbAccess.Execute("sp_UnsortTestSessionPart", param);
            }
            finally
            {
                dbAccess.CloseConnection();
            }
        }

        #endregion

        #region QuestionCategories...

        /// <summary>
        /// The override saves the category at sort position 0, together with all its children.
        /// </summary>
        public override void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int? userId)
        {
            SaveQuestionCategory(c, options, 0, userId);
        }

        /// <summary>
        /// _maxProgressCount is set to the recursive question count first, because each saved link
        /// reports 100 * _progressCount / _maxProgressCount. Example: with 40 questions, the 10th
        /// link reports 25.
        /// </summary>
        public void SaveQuestionCategoryWithProgress(QuestionCategory c, SerializeOptions options, int userId)
        {
            _maxProgressCount = c.RealQuestionCountRecursively();
            SaveQuestionCategory(c, options, 0, userId);
        }

        /// <summary>
        /// Each source question is loaded, cloned, given the next free number for the source's
        /// mandator, locked, saved and added to the target in memory. The target category itself is
        /// not saved here.
        /// </summary>
        public void CopyQuestionCategoryQuestions(QuestionCategory source, QuestionCategory target, int currentUserId)
        {
            foreach (Guid srcId in source.QuestionIds)
            {
                Question srcQuestion = GetQuestion(srcId, new SerializeOptions()).Clone( ) as Question;
                srcQuestion.NumberSuffix = GetNextFreeQuestionNumber(source.MandatorId);
                srcQuestion.Locked = true;
                SaveQuestion(srcQuestion, new SerializeOptions(), currentUserId);
                target.AddQuestion(srcQuestion);
            }

            // Children are paired by position, so the target needs at least as many children as
            // the source, in the same order.
            for (int i = 0; i < source.Children.Count; ++i)
            {
                QuestionCategory srcChild = source.Children[i];
                QuestionCategory destChild = target.Children[i];

                CopyQuestionCategoryQuestions(srcChild, destChild, currentUserId);
            }
        }

        public void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int sortOrder, int? userId)
        {
            SaveQuestionCategory(c, options, sortOrder, userId, true);
        }

        /// <summary>
        /// Nothing here catches exceptions, so a failing procedure stops the save, and the calls
        /// made before it stay done.
        /// </summary>
        public void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int sortOrder, int? userId, bool recursive)
        {
            LongTermOperationFeedbackDelegate onProgress = options.OnProgress;

            Guid? name_id = null;
            Guid? shortDesc_id = null;
            Guid? description_id = null;

            // Three new resource ids are created on every save. Any id whose CreateResources call
            // returns false is passed as null instead.
            name_id = Guid.NewGuid();
            shortDesc_id = Guid.NewGuid();
            description_id = Guid.NewGuid();


            if (CreateResources(name_id.Value, c.Name) == false) name_id = null;
            if (CreateResources(shortDesc_id.Value, c.ShortDescription) == false) shortDesc_id = null;
            if (CreateResources(description_id.Value, c.Description) == false) description_id = null;

            // An empty or missing German name is only logged, and the category is still saved.
            if (c.Name == null || string.IsNullOrEmpty(c.Name.GetText(Language.GermanId, true)))
            {
                log.Warn(string.Format("Category name is empty. (id={0})", c.Id));
            }

            List<SqlParameter> param = new List<SqlParameter>();
            param.Add(new SqlParameter("@category_id", c.Id));
            param.Add(new SqlParameter("@creation_id", c.CreationId));
            param.Add(new SqlParameter("@mandator_id", c.MandatorId));
            param.Add(new SqlParameter("@categoryType", QuestionCategory.GetQuestionCategoryType(c)));
            param.Add(new SqlParameter("@specialPurpose", (int)c.SpecialPurpose));
            param.Add(new SqlParameter("@name_resource_id", name_id));
            param.Add(new SqlParameter("@internal_name", c.InternalName));
            param.Add(new SqlParameter("@shortDesc_resource_id", shortDesc_id));
            param.Add(new SqlParameter("@desc_resource_id", description_id));
            param.Add(new SqlParameter("@user_id", userId));

            // The parent id is taken from the Parent object first, then from ParentId. Only when
            // both are missing is null stored.
            if (c.Parent != null)
                param.Add(new SqlParameter("@parent_id", c.Parent.Id));
            else if (c.ParentId != System.Guid.Empty)
                param.Add(new SqlParameter("@parent_id", c.ParentId));
            else
                param.Add(new SqlParameter("@parent_id", null));

            param.Add(new SqlParameter("@sort", sortOrder));

            // Each procedure call in this method opens its own DbAccess inside a using block.
            using (DbAccess dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_SaveTasQuestionCategory", param);
            }

            #region Spezialkategorien
            // The subtype checks are independent ifs, so every matching subtype adds its extra row
            // after the base category row.
            if (c is QuestionCategorySeminar)
            {
                QuestionCategorySeminar catSem = c as QuestionCategorySeminar;

                param = new List<SqlParameter>();
                param.Add(new SqlParameter("@category_id", catSem.Id));
                param.Add(new SqlParameter("@lockedForTests", catSem.LockedForTests ? 1 : 0));
                param.Add(new SqlParameter("@catalogName", catSem.CatalogName));

                using (DbAccess dbAccess = new DbAccess())
                {
                    dbAccess.Execute("sp_SaveTasQuestionCategorySeminar", param);
                }
            }

            if (c is QuestionCategoryTopic)
            {
                QuestionCategoryTopic catTopic = c as QuestionCategoryTopic;

                param = new List<SqlParameter>();
                param.Add(new SqlParameter("@category_id", catTopic.Id));
                if (catTopic.SubjectGroup != null)
                    param.Add(new SqlParameter("@subjectGroupQuestionCategory_id", catTopic.SubjectGroup.Id));
                else
                    param.Add(new SqlParameter("@subjectGroupQuestionCategory_id", null));

                using (DbAccess dbAccess = new DbAccess())
                {
                    dbAccess.Execute("sp_SaveTasQuestionCategoryTopic", param);
                }

                // The subject group is saved through the three-argument overload, which means sort
                // position 0 and a recursive save of its children.
                if (catTopic.SubjectGroup != null)
                {
                    SaveQuestionCategory(catTopic.SubjectGroup, options, userId);
                }
            }

            if (c is QuestionCategoryLearningTarget)
            {
                QuestionCategoryLearningTarget catTarget = c as QuestionCategoryLearningTarget;

                param = new List<SqlParameter>();
                param.Add(new SqlParameter("@category_id", catTarget.Id));
                param.Add(new SqlParameter("@weighting", catTarget.Weighting));

                using (DbAccess dbAccess = new DbAccess())
                {
                    dbAccess.Execute("sp_SaveTasQuestionCategoryLearningTarget", param);
                }

                // The learning recommendations are replaced: all existing links are removed, then
                // the current list is re-added with each item's list position as its sort value.
                param = new List<SqlParameter>();
                param.Add(new SqlParameter("@questionCategory_id", catTarget.Id));
                using (DbAccess dbAccess = new DbAccess())
                {
                    dbAccess.Execute("sp_RemoveTasLearningRecommendationsFromLearningTarget", param);
                }

                for (int iCurrLearningRecommendation = 0; iCurrLearningRecommendation < catTarget.LearningRecommendations.Count; ++iCurrLearningRecommendation)
                {
                    LearningRecommendation currLearningRecommendation = catTarget.LearningRecommendations[iCurrLearningRecommendation];

                    param = new List<SqlParameter>();
                    param.Add(new SqlParameter("@recommendation_id", currLearningRecommendation.Id));
                    param.Add(new SqlParameter("@questionCategory_id", catTarget.Id));
                    param.Add(new SqlParameter("@wbt_id", currLearningRecommendation.WbtId));
                    param.Add(new SqlParameter("@sco_id", currLearningRecommendation.ScoId));
                    param.Add(new SqlParameter("@sort", iCurrLearningRecommendation));

                    using (DbAccess dbAccess = new DbAccess())
                    {
                        dbAccess.Execute("sp_ApplyTasLearningRecommendationToLearningTarget", param);
                    }
                }
            }

            #endregion

            // Question links follow the same replace pattern: remove them all, then add each id
            // with its index as the sort value.
            param = new List<SqlParameter>();
            param.Add(new SqlParameter("@questionCategory_id", c.Id));

            using (DbAccess dbAccess = new DbAccess())
            {
                dbAccess.Execute("sp_RemoveTasQuestionsFromCategory", param);
            }

            for (int iCurrQuestion = 0; iCurrQuestion < c.QuestionIds.Count; ++iCurrQuestion)
            {
                param = new List<SqlParameter>();
                param.Add(new SqlParameter("@questionCategory_id", c.Id));
                param.Add(new SqlParameter("@question_id", c.QuestionIds[iCurrQuestion]));
                param.Add(new SqlParameter("@sort", iCurrQuestion));

                using (DbAccess dbAccess = new DbAccess())
                {
                    dbAccess.Execute("sp_ApplyTasQuestionToCategory", param);
                }

                // _progressCount is a field, so it keeps counting across the recursive calls for
                // the whole tree.
                _progressCount++;

                if (onProgress != null)
                    onProgress(this, false, 100 * _progressCount / _maxProgressCount, ":AdminQuestionsImport.SavingQuestionTree", null);
            }

            // Children are saved with their position as sortOrder. That overload always passes
            // recursive true, so the flag here only limits the category the caller passed in.
            if (recursive)
            {
                for (int iCurrChild = 0; iCurrChild < c.Children.Count; ++iCurrChild)
                {
                    SaveQuestionCategory(c.Children[iCurrChild], options, iCurrChild, userId);
                }
            }

            // The cached entry is removed after all writes. Through the recursion, this happens
            // for every saved child as well.
            DataLayerCache.Instance.RemoveSingleCategory(c.Id);
        }

        #endregion
    }
}
