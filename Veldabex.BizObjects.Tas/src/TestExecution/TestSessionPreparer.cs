/*
 * Builds or resumes a test session as a long-running operation and reports progress through the
 * feedback delegate at 0, 33, 66 (only when creating) and 100 percent. Run first, on request,
 * looks up an unfinished session for the user through FindActiveTestSessionByUser and loads it
 * without questions. Only if none is found does it call CreateTestSession and save the result.
 * CreateTestSession checks the module assignment's time window and hidden flag and builds a Ready
 * session from the player's test. When topic selection is on, it then trims questions per topic
 * with ModifyTestSessionQuestionSelection.
 */
using System;
using System.Collections.Generic;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.DataLayers;
using System.Collections.Specialized;
using Veldabex.BizObjects.Tas.Questions;
using log4net;
using log4net.Config;
using System.Data;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    public class TestSessionPreparer:LongTermOperationBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionPreparer));

        private Guid _testId = Guid.Empty;
        private Guid _moduleId = Guid.Empty;
        private Guid _eduOfferId = Guid.Empty;
        private Guid _trainerId = Guid.Empty;
        private Guid _trainingId = Guid.Empty;
        private int _userId = -1;
        private bool _tryLoadOpenTS;

        /// <summary>
        /// Maps a topic id string to the requested question count; when this is null, no questions
        /// are removed.
        /// </summary>
        private NameValueCollection _mapTopicId2Amount;

        /// <summary>
        /// Stays empty until Run finds or saves a session, and remains empty when creation fails.
        /// </summary>
        private Guid _testSessionId = Guid.Empty;
        public Guid TestSessionId
        {
            get { return _testSessionId; }
        }

        public TestSessionPreparer(Guid testId, Guid moduleId, Guid eduOfferId, Guid trainerId, Guid trainingId, int userId, bool tryLoadOpenTS, NameValueCollection mapTopicId2Amount)
        {
            _testId = testId;
            _moduleId = moduleId;
            _eduOfferId = eduOfferId;
            _trainerId = trainerId;
            _trainingId = trainingId;
            _userId = userId;
            _tryLoadOpenTS = tryLoadOpenTS;
            _mapTopicId2Amount = mapTopicId2Amount;
        }

        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            // Each run creates its own database data layer.
            DataLayerDb dl = new DataLayerDb();
            TestSession session = null;


            if (feedback != null)
            {
                feedback(this, false, 0, null, null);
            }

			if (_tryLoadOpenTS)
			{
				// An empty id comes back when no session qualifies; the session stays null unless
				// the data layer returns one for that id.
				Guid ts_id = TestSessionPreparer.FindActiveTestSessionByUser(dl, _userId, _testId, _moduleId, _trainingId, _trainerId);

				session = dl.GetTestSession(ts_id, SerializeOptions.NoQuestions);
				if (session != null)
				{
					_testSessionId = session.Id;
				}
			}

			if (feedback != null)
			{
				feedback(this, false, 33, null, null);
			}

			// A resumed session is not saved again; TestSessionId is the resumed or the new one.
			if (session == null)
            {
				Test test = null;
                session = CreateTestSession(dl, _userId, _testId, _moduleId, _eduOfferId, _trainerId, _trainingId, out test, _mapTopicId2Amount);

                if (feedback != null)
                {
                    feedback(this, false, 66, null, null);
                }
				if (session != null)
                {
					dl.SaveTestSession(session, SerializeOptions.NoContent);
					_testSessionId = session.Id;
                }
            }

            if (feedback != null)
            {
                // The final call passes done true together with the session, which is null if
                // neither the lookup nor the creation produced one.
                feedback(this, true, 100, null, session);
            }
        }

		/// <summary>
		/// Looks first for an unfinished session of the user on this test and module, then on this
		/// test under any module via Guid.Empty, and takes the id of the first row. If none is
		/// found and the group test state is Finished, it returns the user's last session, but only
		/// when IsTestGroupTest is true. A null data layer, or one that is not a DataLayerDb,
		/// yields Guid.Empty.
		/// </summary>
		public static Guid FindActiveTestSessionByUser(DataLayer dataLayer, int userId, Guid testId, Guid moduleId, Guid? trainingId = null, Guid? trainerId = null)
		{
			if (dataLayer == null)
			{
				return Guid.Empty;
			}
			DataLayerDb dataLayerDb = dataLayer as DataLayerDb;
			if (dataLayerDb == null)
			{
				return Guid.Empty;
			}
			DataTable dataTable = dataLayerDb.GetNotFinishedTestSessionsByUser(userId, testId, moduleId, true, trainingId, trainerId);
			if (dataTable == null || dataTable.Rows.Count == 0)
			{
				dataTable = dataLayerDb.GetNotFinishedTestSessionsByUser(userId, testId, Guid.Empty, true, trainingId, trainerId);
			}
			if (dataTable != null && dataTable.Rows.Count > 0)
			{
				return new Guid(dataTable.Rows[0]["id"].ToString());
			}

			if (dataLayerDb.GetGroupTestState(testId, moduleId) == Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.Finished)
			{
				DataTable dt = dataLayerDb.GetLastTestSessionByUser(userId, testId, moduleId);
				if (dt != null && dt.Rows.Count > 0 && IsTestGroupTest(dataLayerDb, testId, moduleId, userId))
				{
					return new Guid(dt.Rows[0]["id"].ToString());
				}
			}
			return Guid.Empty;
		}
		/// <summary>
		/// Returns false for any data layer that is not a DataLayerDb; the &amp;&amp; stops before
		/// the cast in that case.
		/// </summary>
		public static bool IsTestGroupTest(DataLayer dl, Guid test_id, Guid module_id, int userId)
		{
			return dl is DataLayerDb && (dl as DataLayerDb).IsTestGroupTest(test_id, module_id, userId);
		}



		/// <summary>
		/// Returns null when the window is closed, the assignment is hidden or the test cannot be
		/// loaded; exceptions are logged and null is returned.
		/// </summary>
		public static TestSession CreateTestSession(DataLayer dl, int user_id, Guid test_id, Guid module_id, Guid eduOfferId, Guid trainer_id, Guid training_id, out Test test, NameValueCollection mapTopicId2Amount)
        {
            test = null;
			DataRow moduleRow = null;
            TestSession session = null;
            try
            {
				if (dl is DataLayerDb)
				{
					DataTable dt = (dl as DataLayerDb).GetTasTestToModuleAssignment(test_id, module_id, user_id);
					if (dt != null && dt.Rows.Count > 0)
					{
						moduleRow = dt.Rows[0];
						// The window is checked only when availableFrom has a value. The "as
						// DateTime?" casts give null for database nulls, and a lifted comparison
						// with null is false, so a missing availableTo leaves the window open at
						// the end.
						if (moduleRow["availableFrom"] != null && moduleRow["availableFrom"].ToString() != "")
						{
							DateTime? availableFrom = moduleRow["availableFrom"] as DateTime?;
							DateTime? availableTo = moduleRow["availableTo"] as DateTime?;
							DateTime utcNow = DataLayer.DatabaseTime;

							if (availableFrom > utcNow || availableTo < utcNow)
							{
								return null;
							}
						}
						// Any hidden value other than the text 0 blocks creation.
						if (moduleRow["hidden"].ToString() != "0")
						{
							return null;
						}
					}
				}

                test = dl.GetTestForPlayer(user_id, test_id, SerializeOptions.NoCache);


                if (test == null) 
                {
                    return null;
                }

                session = Veldabex.BizObjects.Tas.Tests.TestSession.New(test, dl, dl is DataLayerDb);

                // When no module is given, the module id is read from the assignment row found for
                // this test and user.
                session.ModuleId = module_id == Guid.Empty && moduleRow != null ? CommonHelper.GetGuid(moduleRow["module_id"], module_id) : module_id;
                session.EduOfferId = eduOfferId;
                session.State = TestSession.TestSessionState.Ready;
                session.UserId = user_id;
                // A negative language id is replaced by the test's navigation language.
                if (session.LanguageId < 0)
                {
                    session.LanguageId = test.NavigationLanguageId;
                }
				session.StartDate = DataLayer.DatabaseTime;
				session.TrainerId = trainer_id;
				session.TrainingId = training_id;

				// A manualStart value other than the text 0 marks the session as a group test.
				if (moduleRow != null && moduleRow["manualStart"].ToString() != "0")
				{
					session.GroupTest = true;
				}


                if (session.EnableTopicSelection)
                {
                    ModifyTestSessionQuestionSelection(mapTopicId2Amount, session);
                }
				log.DebugFormat("TS created UserId='{0}' TestSessionId:'{1}' TestId:'{2}'", user_id, session.Id, test_id);
			}
			catch (Exception ex)
            {
				log.Error(string.Format("CreateTestSession failed! UserId='{0}' TestId:'{1}'", user_id, test_id), ex);
				session = null;
            }

            return session;
        }

        /// <summary>
        /// For each part, asks RemoveQuestionsByTopic to drop the topic's question count minus the
        /// requested amount; a topic missing from the map requests 0, so its whole count is passed.
        /// Example: 10 questions of a topic with 4 requested gives 6. Afterwards the questions of
        /// every part are renumbered 0..n-1 in both index fields, so the remaining indices have no
        /// gaps.
        /// </summary>
        public static void ModifyTestSessionQuestionSelection(NameValueCollection mapTopicId2Amount, TestSession ts)
        {
            if (mapTopicId2Amount == null)
            {
                return;
            }
            if (ts == null)
            {
                return;
            }

            foreach (TestSessionPart tsp in ts.Parts)
            {
                Dictionary<Guid, int> dict = tsp.GetQuestionCountByTopic();

                foreach (Guid topicId in dict.Keys)
                {
                    tsp.RemoveQuestionsByTopic(topicId, dict[topicId] - CommonHelper.GetInt(mapTopicId2Amount[topicId.ToString()], 0));
                }
            }

            foreach (TestSessionPart tsp in ts.Parts)
            {
                for (int i = 0; i < tsp.SessionQuestions.Count; i++)
                {
                    TestSessionQuestion tsq = tsp.SessionQuestions[i];
                    tsq.IndexWithinPart = i;
					tsq.UnsortedQuestionIndexWithinPart = i;
				}
            }
        }
    }
}
