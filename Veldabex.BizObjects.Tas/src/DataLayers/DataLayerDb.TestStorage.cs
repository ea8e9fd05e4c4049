/*
 * Saves a test and its parts to the database through stored procedures, and reads the parts back.
 * SaveTest first loads the stored copy; if that copy is marked deleted, it looks for another test
 * with the same CreationId. It then writes the test row and rewrites the grades when they changed.
 * Next it deletes the old parts and saves each part, its question blocks and their pools. Last it
 * creates, saves or deletes the frozen test session and refreshes the cache. The fields
 * _testSavedCount and _testAllCount are shared progress counters that SaveTest resets for each
 * phase. Reading runs GetTestParts → GetQuestionBlocks → GetQuestionPool, and deletion cascades
 * part → block → pool, with each DbAccess connection closed in a finally block.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Collections.Generic;
using WELRODOR.Utils;
using System.Linq;

using Veldabex.DataAccess;
using Veldabex.BizObjects.Tas.Tests;
using log4net;

namespace Veldabex.BizObjects.Tas.DataLayers
{
   ///<summary>
   /// Die class DataLayerDb
   ///</summary>
   public partial class DataLayerDb : DataLayer
   {
      #region store methods
      ///<summary>
      ///</summary>
      ///<param name="t"></param>
      ///<param name="options"></param>
      public override void SaveTest(Test t, SerializeOptions options, int? currentUserId)
      {
         // The progress callback is optional; every progress report below is guarded by a null
         // check on this delegate.
         LongTermOperationFeedbackDelegate operationFeedback = options.OnProgress;

         log.Debug("DataLayerDb.SaveTest(" + t.Id + ") started");
         StopWatch stopWatch = new StopWatch();

         DbAccess acc;

         /* 
          * existiert bereits eine Version des Tests? 
          * -> falls ja, Test in DB loeschen, id beibehalten und mainID beibehalten 
          * -> falls nein, Test speichern mit neue Id und mainID = id setzen
          * (set by sp_saveTest()
          */
         AppUser currentUser = (currentUserId != null) ? AppUser.Get(currentUserId.Value, false) : null;
         // t.Id must have a value, because .Value throws on null. The stored copy found here
         // decides two things later: whether grades are rewritten and whether old parts are
         // physically deleted.
         Test current = (currentUser == null) ? GetTest(t.Id.Value, SerializeOptions.NoContent) : GetTestByUser(t.Id.Value, SerializeOptions.NoContent, currentUser);

         if (current != null)
         {
            // existiert bereits ein Test gelöscht
            if (current.Deleted != null)
            {
               // The stored copy is flagged deleted, so the mandator and CreationId pair is used
               // to find a test that should keep its identity.
               Guid? oldId = GetTestIdByCreationId(t.MandatorId, t.CreationId);
               // falls ein Test mit der selben CreationId existiert, muss dieser die ID bekommen
               if (oldId != null)
               {
                  // The found test becomes the reference copy and t takes over its id, so the save
                  // overwrites that test rather than the deleted one.
                  current = (currentUser == null) ? GetTest(oldId.Value, SerializeOptions.NoContent) : GetTestByUser(oldId.Value, SerializeOptions.NoContent, currentUser);
                  t.Id = current.Id;
               }
               // falls kein Test mit der selben CreationId existiert, wird der Test neu erstellt
               else
               {
                  // With no match the test gets a fresh id and current is cleared. The save then
                  // counts as new: grades are written unconditionally and no old parts are
                  // deleted.
                  t.Id = Guid.NewGuid();
                  current = null;
               }
            }
         }

         // This single DbAccess is reused for the test row, the grades and the frozen-session
         // link, and it is closed after each call.
         acc = new DbAccess();

         #region setup operation feedback
         // These counters are instance fields, so they are reset here and again before each later
         // phase. With 5 steps, each increment adds 20 percent in integer math: 100*1/5 = 20, then
         // 40, and so on.
         _testSavedCount = 0;
         _testAllCount = 5; // 5 steps minimum for each test
         if (operationFeedback != null && _testAllCount > 0)
         {
            // Reports 0 percent together with the resource key that names the current phase.
            operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.GenerateTestData", null);
         }
         #endregion

         // the resources for certificates, certificate header and footer are generated on server side
         Guid certificateFooterLeft_resource_id = Guid.NewGuid();
         // Both footer texts are written as resources under new ids on every save, and the ids are
         // passed to sp_SaveTasTest below.
         Guid certificateFooterRight_resource_id = Guid.NewGuid();

         CreateResources(certificateFooterLeft_resource_id, t.PrintFooterLeft);
         CreateResources(certificateFooterRight_resource_id, t.PrintFooterRight);

         _testSavedCount++;
         if (operationFeedback != null && _testAllCount > 0)
         {
            operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, null, null);
         }

         // A certificate reference that no longer resolves through BOCertificates.Select is
         // replaced by Guid.Empty, so the row never points at a missing certificate.
         if (t.CertificateId != null && t.CertificateId != Guid.Empty)
         {
            if (BOCertificates.Select((Guid)t.CertificateId) == null)
            {
               t.CertificateId = Guid.Empty;
            }
         }

         // Ownership moves only when NewOwnerId is positive and differs from the current owner.
         if (t.Authorization.NewOwnerId > 0 && t.Authorization.NewOwnerId != t.Authorization.OwnerId)
            t.Authorization.OwnerId = t.Authorization.NewOwnerId;

         // set max execution to an allowed value
         if (t.Mode >= Test.TestMode.Poll && currentUser != null)
         {
            // The limit applies only for Poll mode or higher and only when a user is known. A null
            // value becomes the mandator limit. With a limit of 50, a value of 80 becomes 50,
            // while 30 stays 30.
            if (t.MaximumExecutions == null || t.MaximumExecutions > currentUser.Mandator.MaximumPollExecutions)
            {
               t.MaximumExecutions = currentUser.Mandator.MaximumPollExecutions;
            }
         }

         List<SqlParameter> prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@test_id", t.Id));
         prms.Add(new SqlParameter("@creation_id", t.CreationId));
         prms.Add(new SqlParameter("@mandator_id", t.MandatorId));
         prms.Add(new SqlParameter("@certificateFooterLeft_resource_id", certificateFooterLeft_resource_id));
         prms.Add(new SqlParameter("@certificateFooterRight_resource_id", certificateFooterRight_resource_id));
         prms.Add(new SqlParameter("@certificatePageNumbers", t.PrintPageNumbers));
         prms.Add(new SqlParameter("@columnsPerPrintPage", t.ColumnsPerPrintPage));
         prms.Add(new SqlParameter("@considerExcludingQuestions", t.ConsiderExcludingQuestions));
         prms.Add(new SqlParameter("@considerLearningTargets", t.ConsiderLearningTargets));
         prms.Add(new SqlParameter("@enableResultPrinting", t.EnableResultPrinting));
         prms.Add(new SqlParameter("@enableTestPartSelection", t.EnableTestPartSelection));
         prms.Add(new SqlParameter("@frozen", t.Frozen));
         prms.Add(new SqlParameter("@isTemplate", t.IsTemplate));
         prms.Add(new SqlParameter("@mainSubjectGroupThreshold", t.MainSubjectGroupThreshold));
         prms.Add(new SqlParameter("@maximumAnswerAttempts", t.MaximumAnswerAttempts));
         prms.Add(new SqlParameter("@maximumExecutions", t.MaximumExecutions));
         // Encodes ordering as one integer: 2 when ManualOrdering is set (it wins over mixing), 1
         // when MixAnswerPartOrder is set, otherwise 0.
         prms.Add(new SqlParameter("@mixAnswerPartOrder", Convert.ToInt32(t.ManualOrdering ? 2 : t.MixAnswerPartOrder ? 1 : 0)));
         prms.Add(new SqlParameter("@mode", Convert.ToInt32(t.Mode)));
         prms.Add(new SqlParameter("@otherSubjectGroupsThreshold", t.OtherSubjectGroupsThreshold));
         // Certificate printing is stored as true only for Exam-mode tests, whatever
         // PrintCertificate holds.
         prms.Add(new SqlParameter("@printCertificate", t.PrintCertificate && t.Mode == Test.TestMode.Exam));
         prms.Add(new SqlParameter("@printerOnly", t.PrinterOnly));
         prms.Add(new SqlParameter("@resultCalculationMode", (int)t.ResultCalculationMode));
         prms.Add(new SqlParameter("@printResultDetails", (int)t.PrintResultDetails));
         prms.Add(new SqlParameter("@saveStatisticalInformations", t.SaveStatisticalInformations));
         prms.Add(new SqlParameter("@showProgressBar", t.ShowProgressBar));
         prms.Add(new SqlParameter("@showResultBulb", t.ShowResultBulb));
         prms.Add(new SqlParameter("@showResults", t.ShowResults));
         prms.Add(new SqlParameter("@showRevision", t.ShowRevision));
         prms.Add(new SqlParameter("@showSolution", t.ShowSolution));
         prms.Add(new SqlParameter("@summaryPassingThreshold", t.SummaryPassingThreshold));
         prms.Add(new SqlParameter("@useGrading", t.UseGrading));
         prms.Add(new SqlParameter("@timeLimit", t.TimeLimit));
         prms.Add(new SqlParameter("@generateLearnwayRecommendations", t.GenerateLearnwayRecommendations));
         prms.Add(new SqlParameter("@playerId", (int)t.PlayerId));
         prms.Add(new SqlParameter("@navigationLanguageId", t.NavigationLanguageId));
         prms.Add(new SqlParameter("@startPageText", t.StartPageText));
         prms.Add(new SqlParameter("@resultPageText", t.ResultPageText));
         prms.Add(new SqlParameter("@useStandardStartPage", t.UseStandardStartPageText));
         prms.Add(new SqlParameter("@useStandardResultPage", t.UseStandardResultPageText));
         prms.Add(new SqlParameter("@showWrongQuestions", t.ShowWrongQuestions));
         prms.Add(new SqlParameter("@checkLRbeforeExecution", t.CheckLRbeforeExecution));
         prms.Add(new SqlParameter("@resetScormData", t.ResetScormData));
         prms.Add(new SqlParameter("@current_user_id", currentUserId));

         // An output parameter that receives the version number assigned by the stored procedure.
         SqlParameter out_version = new SqlParameter("@version", SqlDbType.Int);
         out_version.Direction = ParameterDirection.Output;
         prms.Add(out_version);

         try
         {
            // The procedure itself decides whether to insert or update, based on the ids passed
            // in.
            acc.Execute("sp_SaveTasTest", prms);
         }
         catch (Exception ex)
         {
            log.Error(string.Format("Problem to save test '{0}'.", t.Title ?? t.Id.ToString()), ex);
            // When the failure names the author foreign key, the save is retried once with the
            // author cleared and @current_user_id sent as DBNull. An exception from that retry is
            // not caught here. Any other error is logged and rethrown.
            if (ex.Message.Contains("FK_tblTasTests_tblUsers_author"))
            {
               t.CreatedByUserId = null;
               prms.Find(p => p.ParameterName == "@current_user_id").Value = DBNull.Value;
               acc.Execute("sp_SaveTasTest", prms);
            }
            else
            {
               throw;
            }
         }
         finally
         {
            // This finally block runs on success and on failure. Version is read first and then
            // used as the fallback for MainVersion, so both end up with the same value.
            t.Version = WELRODOR.Utils.CommonHelper.GetInt(out_version.Value, t.Version ?? 0);
            t.MainVersion = WELRODOR.Utils.CommonHelper.GetInt(out_version.Value, t.Version ?? 0);

            // Closes the connection after the test row is written; later calls on acc close it
            // again after each use.
            acc.CloseConnection();
         }

         #region update operation feedback
         _testSavedCount++;
         if (operationFeedback != null && _testAllCount > 0)
         {
            operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, null, null);
         }
         #endregion

         // update Test Grades if necessary
         if (current == null || !current.CompareGrades(t.Grades))
         {
            // remove prior test grades
            prms = new List<SqlParameter>();
            // Grades are rewritten only for a new test or when CompareGrades reports a difference.
            // Old rows are deleted physically before the new ones are inserted.
            prms.Add(new SqlParameter("@test_id", t.Id));
            try
            {
               acc.Execute("sp_DeleteTasTestGradesPhysical", prms);
            }
            finally
            {
               acc.CloseConnection();
            }

            #region update operation feedback
            _testSavedCount++;
            if (operationFeedback != null && _testAllCount > 0)
            {
               // Reports progress again, now with the resource key for the data-saving phase.
               operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.SavingTestData", null);
            }
            #endregion

            // add new test grades
            if (t.Grades != null && t.Grades.Count > 0)
            {
               // A countdown from the grade count: only the last grade sees version <= 1 and sends
               // @updateVersion. With 3 grades the countdown is 3, 2, 1, so only the third call
               // sends it.
               int version = t.Grades.Count;

               foreach (TestGrade grade in t.Grades)
               {
                  // Each grade name is stored as a new resource whose id goes into the grade row.
                  Guid name_resource_id = Guid.NewGuid();
                  CreateResources(name_resource_id, grade.Name);

                  prms = new List<SqlParameter>();
                  prms.Add(new SqlParameter("@test_id", t.Id));
                  prms.Add(new SqlParameter("@lowerThreshold", grade.LowerThreshold));
                  prms.Add(new SqlParameter("@upperThreshold", grade.UpperThreshold));
                  prms.Add(new SqlParameter("@name_resource_id", name_resource_id));

                  // Output parameter. t.Version is overwritten after every grade, so the value
                  // returned for the last grade is the one kept.
                  SqlParameter out_v_version = new SqlParameter("@version", 3);
                  out_v_version.Direction = ParameterDirection.Output;
                  prms.Add(out_v_version);
                  if (version <= 1)
                     prms.Add(new SqlParameter("@updateVersion", 1));

                  try
                  {
                     acc.Execute("sp_SaveTasTestGrade", prms);
                     // Falls back to 0 when the output value cannot be read as an int.
                     t.Version = WELRODOR.Utils.CommonHelper.GetInt(acc.GetOutParam("@version"), 0);
                  }
                  finally
                  {
                     acc.CloseConnection();
                  }

                  version--;
               }
            }

            #region update operation feedback
            _testSavedCount++;
            if (operationFeedback != null && _testAllCount > 0)
            {
               operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, null, null);
            }
            #endregion
         }

         // Parts of the stored copy are removed before the parts are re-inserted. When an id was
         // adopted from the CreationId match, this is that adopted test's id.
         if (current != null && current.Id != null)
         {
            // A single procedure call removes every part of that test.
            DeleteAllTasTestPartsPhysical((Guid)current.Id);
         }

         #region update operation feedback
         _testSavedCount++;
         if (operationFeedback != null && _testAllCount > 0)
         {
            operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, null, null);
         }
         #endregion
         /*
          * save test parts
          */
         _testSavedCount = 0;
         // Progress for the part phase is measured against the number of question category ids
         // rather than the number of parts.
         _testAllCount = t.GetQuestionCategoryIds(false).Count;

         // weight the learning targets
         WeightLearningTargets(t);

         // Parts are saved in list order, and each index becomes that part's sort value.
         for (int i = 0; i < t.TestParts.Count; i++)
         {
            SaveTestPart(t, i, options);
         }

         #region  generate, delete or update the frozed test session
         // for new user interface: a test session is automaically generated at the end of the
         // save test method
         _testSavedCount = 0;
         // The session phase counts two steps: creating or saving the session, then finishing.
         _testAllCount = 2;
         if (operationFeedback != null && _testAllCount > 0)
         {
            operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.GenerateTestSession", null);
         }

         // A frozen test keeps one stored session. It is created if missing, refreshed with the
         // test's settings, saved and linked to the test. A test that is not frozen loses any
         // existing session.
         if (t.Frozen)
         {
            if (t.FrozenTestSession == null)
            {
               // The session is generated from the test as just saved, with this data layer passed
               // in.
               t.FrozenTestSession = TestSession.New(t, this, true);
               t.SerializeXMLWithTestSessionQuestions = false;
            }
            _testSavedCount++;
            if (operationFeedback != null && _testAllCount > 0)
            {
               operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.SavingTestSession", null);
            }
            // Settings are copied before saving so that a reused session matches the current test
            // settings.
            t.FrozenTestSession.ImportGeneralSettings(t);
            SaveTestSession(t.FrozenTestSession, options);

            prms = new List<SqlParameter>();
            prms.Add(new SqlParameter("@test_id", t.Id));
            prms.Add(new SqlParameter("@frozenTestSessionId", t.FrozenTestSession.Id));

            try
            {
               // Records the session id on the test row.
               acc.Execute("sp_SaveTasTestFrozenTestSession", prms);
            }
            finally
            {
               acc.CloseConnection();
            }
         }
         else
         {
            // The session is physically deleted before the reference is cleared, so no orphaned
            // session row stays behind.
            if (t.FrozenTestSession != null)
               DeleteTasTestSessionPhysical(t.FrozenTestSession.Id);
            t.FrozenTestSession = null;
         }
         #endregion

         #region update operation feedback
         _testSavedCount++;
         if (operationFeedback != null && _testAllCount > 0)
         {
            operationFeedback(this, false, 100 * _testSavedCount / _testAllCount, ":AdminTestSavingProgress.Finished", null);
         }
         #endregion
         #region update cache
         // With WithoutCache the cached entry is evicted; otherwise the cache is updated with the
         // saved object.
         if (options.WithoutCache)
         {
            DataLayerCache.Instance.RemoveTest((Guid)t.Id);
         }
         else
         {
            DataLayerCache.Instance.UpdateTest(t, options, true, true);
         }
         #endregion

         log.Debug(stopWatch.EndTick("DataLayerDb.SaveTest(" + t.Id + ") took:"));
      }

      ///<summary>
      ///</summary>
      ///<param name="test_id"></param>
      ///<param name="currentUserId"></param>
      public override void DeleteTest(Guid test_id, int currentUserId)
      {
         throw new Exception("Not implemented");
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="test_id"></param>
      public void RemoveTestFromCache(Guid test_id)
      {
         // Evicts only the cached entry; the database is not touched.
         DataLayerCache.Instance.RemoveTest(test_id);
      }
      /// <summary>
      /// 
      /// </summary>
      /// <param name="id"></param>
      public void DeleteTestPhysical(Guid id)
      {
         var access = new DbAccess();
         List<SqlParameter> prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@id", id));
         try
         {
            // A return value of 1 is treated as "test not found" and turns into an
            // ArgumentException. The finally block still closes the connection.
            var result = access.Execute("sp_DeleteTasTestPhysical", prms);
            if(result== 1)
            {
               throw new ArgumentException(String.Format("Test with id {0} does not exist!", id));
            }
         }
         finally
         {
            access.CloseConnection();
         }
      }

      // liest die testparts des referenztests
      private List<TestPart> GetTestParts(Guid test_id, bool poll)
      {
         // Every part row triggers a block query, and every block triggers a pool load, so the
         // number of queries grows with parts × blocks.
         log.Debug("DataLayerDb.GetTestParts(" + test_id + "," + poll + " ) started");
         StopWatch stopWatch = new StopWatch();

         List<TestPart> parts = new List<TestPart>();
         DbAccess acc = new DbAccess();
         List<SqlParameter> prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@test_id", test_id));

         try
         {
            // Rows come back from sp_GetTasTestParts in the order the procedure returns them, and
            // the list keeps that order.
            SqlDataReader dr = acc.GetDataRows("sp_GetTasTestParts", prms);

            while (dr.Read())
            {
               TestPart tp = TestPart.New();

               tp.Id = new Guid(dr["id"].ToString());
               // DBNull.ToString() yields an empty string, so an empty value means the column is
               // NULL and maps to null.
               if (dr["timeLimit"].ToString() == "")
               {
                  tp.TimeLimit = null;
               }
               else
               {
                  // The cast assumes the column holds an int; any other type throws
                  // InvalidCastException.
                  tp.TimeLimit = (int)dr["timeLimit"];
               }

               if (dr["pauseTimeLimit"].ToString() == "")
               {
                  tp.PauseTimeLimit = null;
               }
               else
               {
                  tp.PauseTimeLimit = (int?)dr["pauseTimeLimit"];
               }
               // These casts require non-null bit columns; a NULL here throws.
               tp.PauseIsSkipable = (bool)dr["pauseIsSkipable"];
               tp.HasPause = (bool)dr["hasPause"];

               // Blocks are loaded on a separate DbAccess while this reader is still open.
               tp.QuestionBlocks = GetQuestionBlocks(tp.Id, poll);

               parts.Add(tp);
            }
         }
         finally
         {
            acc.CloseConnection();
         }

         log.Debug(stopWatch.EndTick("DataLayerDb.GetTestParts(" + test_id + "," + poll + " ) took:"));
         return parts;
      }

      private List<QuestionBlock> GetQuestionBlocks(Guid testpart_id, bool poll)
      {
         log.Debug("DataLayerDb.GetQuestionBlocks(" + testpart_id + ",..) started");
         StopWatch stopWatch = new StopWatch();

         List<QuestionBlock> blocks = new List<QuestionBlock>();
         DbAccess acc = new DbAccess();
         List<SqlParameter> prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@testpart_id", testpart_id));

         try
         {
            SqlDataReader dr = acc.GetDataRows("sp_GetTasQuestionBlocks", prms);

            while (dr.Read())
            {
               QuestionBlock block = QuestionBlock.New();
               block.Id = new Guid(dr["id"].ToString());
               // topic_id and basepool_id must hold valid Guid text; a NULL column yields an empty
               // string, which new Guid rejects with an exception.
               block.TopicId = new Guid(dr["topic_id"].ToString());

               // Each pool is loaded with default SerializeOptions, whatever options the caller
               // used.
               block.BasePool = GetQuestionPool(new Guid(dr["basepool_id"].ToString()), poll, new SerializeOptions());

               blocks.Add(block);
            }
         }
         finally
         {
            acc.CloseConnection();
         }
         log.Debug(stopWatch.EndTick("DataLayerDb.GetQuestionBlocks(" + testpart_id + ",..) took: "));
         return blocks;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="tp"></param>
      /// <param name="elementIndex"></param>
      /// <param name="keepOrder"></param>
      /// <param name="options"></param>
      private void SaveQuestionBlock(TestPart tp, int elementIndex, bool keepOrder, SerializeOptions options)
      {
         log.Debug("DataLayerDb.SaveQuestionBlock(" + tp.Id + "," + elementIndex + ") started...");
         StopWatch stopWatch = new StopWatch();

         DbAccess acc = new DbAccess();
         List<SqlParameter> prms;

         // elementIndex must be a valid index into QuestionBlocks, and it is also stored as the
         // sort value.
         QuestionBlock b = tp.QuestionBlocks[elementIndex];

         // A block without a base pool is skipped entirely: no block row is written and no pool is
         // saved.
         if (b.BasePool == null)
            return;

         prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@id", b.Id));
         prms.Add(new SqlParameter("@testpart_id", tp.Id));
         prms.Add(new SqlParameter("@topic_id", b.TopicId));
         // The subject group is always sent as Guid.Empty.
         prms.Add(new SqlParameter("@subjectgroup_id", Guid.Empty));
         prms.Add(new SqlParameter("@basepool_id", b.BasePool.Id));
         prms.Add(new SqlParameter("@sort", elementIndex));

         try
         {
            acc.Execute("sp_SaveTasQuestionBlock", prms);
         }
         finally
         {
            acc.CloseConnection();
         }

         // The pool is deleted physically and then saved again under the same id. The third
         // argument is 1 when the order must be kept, otherwise 0.
         DeleteTasQuestionPoolPhysical(b.BasePool.Id);
         SaveQuestionPool(b.BasePool, options, keepOrder ? 1 : 0);

         log.Debug(stopWatch.EndTick("DataLayerDb.SaveQuestionBlock(" + tp.Id + "," + elementIndex + ") took: "));
      }

      /// <summary>
      /// Speichert einen TestPart auf der Datenbank.
      /// </summary>
      /// <param name="t">der Test zu dem der TestPart gehoert.</param>
      /// <param name="elementIndex">der Index des TestParts in der Liste.</param>
      private void SaveTestPart(Test t, int elementIndex, SerializeOptions options)
      {
         log.Debug("DataLayerDb.SaveTestPart(" + t.Id + "," + elementIndex + ") started...");
         StopWatch stopWatch = new StopWatch();

         DbAccess acc = new DbAccess();
         List<SqlParameter> prms;

         // elementIndex must be within TestParts.
         TestPart tp = t.TestParts[elementIndex];

         /*
          * TestPart-Eintrag aendern oder erstellen
          */
         prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@id", tp.Id));
         prms.Add(new SqlParameter("@test_id", t.Id));
         prms.Add(new SqlParameter("@timeLimit", tp.TimeLimit));
         prms.Add(new SqlParameter("@hasPause", tp.HasPause));
         prms.Add(new SqlParameter("@pauseTimeLimit", tp.PauseTimeLimit));
         prms.Add(new SqlParameter("@pauseIsSkipable", tp.PauseIsSkipable));
         prms.Add(new SqlParameter("@sort", elementIndex));

         try
         {
            // Writes the part row first, so the blocks saved below can reference it.
            acc.Execute("sp_SaveTasTestPart", prms);
         }
         finally
         {
            acc.CloseConnection();
         }

         for (int i = 0; i < tp.QuestionBlocks.Count; i++)
         {
            // Order is kept for Poll-mode tests and for manually ordered tests; otherwise the
            // pools may be saved as mixable.
            SaveQuestionBlock(tp, i, t.Mode == Test.TestMode.Poll || t.ManualOrdering, options);
         }

         log.Debug(stopWatch.EndTick("DataLayerDb.SaveTestPart(" + t.Id + "," + elementIndex + ") took: "));
      }

      private void DeleteTasTestPartPhysical(TestPart tp)
      {
         // A null part is ignored.
         if (tp == null)
            return;

         log.Debug("DataLayerDb.DeleteTasTestPartPhysical(" + tp.Id + ") started...");
         StopWatch stopWatch = new StopWatch();

         // Blocks and their pools are removed before the part row.
         for (int i = 0; i < tp.QuestionBlocks.Count; i++)
         {
            DeleteTasQuestionBlockPhysical(tp.QuestionBlocks[i]);
         }

         DbAccess acc = new DbAccess();
         List<SqlParameter> prms;

         prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@id", tp.Id));

         try
         {
            acc.Execute("sp_DeleteTasTestPartPhysical", prms);
         }
         finally
         {
            acc.CloseConnection();
         }

         log.Debug(stopWatch.EndTick("DataLayerDb.DeleteTasTestPartPhysical(" + tp.Id + ") took: "));
      }

      /// <summary>
      /// Loescht alles TestParts zu einem Test
      /// </summary>
      /// <param name="test_id">Id des zu loeschenden Tests</param>
      private void DeleteAllTasTestPartsPhysical(Guid test_id)
      {
         log.Debug("DataLayerDb.DeleteAllTasTestPartsPhysical(" + test_id + ") started...");
         StopWatch stopWatch = new StopWatch();

         DbAccess acc = new DbAccess();
         List<SqlParameter> prms;

         prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@test_id", test_id));

         try
         {
            // Deletes every part of the test in one call, without loading them first.
            acc.Execute("sp_DeleteTasTestAllPartsPhysical", prms);
         }
         finally
         {
            acc.CloseConnection();
         }

         log.Debug(stopWatch.EndTick("DataLayerDb.DeleteAllTasTestPartsPhysical(" + test_id + ") took: "));
      }

      /// <summary>
      /// Loescht ein TasQuestionBlock, sowie die zugehoerigen Pools der Aufgaben
      /// </summary>
      /// <param name="b"></param>
      private void DeleteTasQuestionBlockPhysical(QuestionBlock b)
      {
         if (b == null)
            return;
         log.Debug("DataLayerDb.DeleteTasQuestionBlockPhysical(" + b.Id + ") started...");
         StopWatch stopWatch = new StopWatch();

         // The pool is deleted before the block row; a block without a pool only loses its own
         // row.
         if (b.BasePool != null)
            DeleteTasQuestionPoolPhysical(b.BasePool.Id);

         DbAccess acc = new DbAccess();
         List<SqlParameter> prms;

         prms = new List<SqlParameter>();
         prms.Add(new SqlParameter("@id", b.Id));

         try
         {
            acc.Execute("sp_DeleteTasQuestionBlockPhysical", prms);
         }
         finally
         {
            acc.CloseConnection();
         }
         log.Debug(stopWatch.EndTick("DataLayerDb.DeleteTasQuestionBlockPhysical(" + b.Id + ") took: "));
      }
      #endregion

      /// <summary>
      /// 
      /// </summary>
      /// <param name="module_id"></param>
      /// <param name="sortAscending"></param>
      /// <returns></returns>
      public DataTable GetTestTableByModule(Guid module_id, bool sortAscending)
      {
         // Includes every listed mode: Exam, Exercise and Poll.
         var modes = new List<Test.TestMode>();
         modes.Add(Test.TestMode.Exam);
         modes.Add(Test.TestMode.Exercise);
         modes.Add(Test.TestMode.Poll);

         return GetTasTestsByModule(module_id, modes, sortAscending);
      }

      ///<summary>
      ///</summary>
      ///<param name="module_id"></param>
      ///<param name="modes"></param>
      ///<param name="sortAscending"></param>
      ///<returns></returns>
      public DataTable GetTasTestsByModule(Guid module_id, List<Test.TestMode> modes, bool sortAscending)
      {
         // Delegates to the four-argument overload with false as the last argument.
         return GetTasTestsByModule(module_id, modes, sortAscending, false);
      }

   }
}
