/*
 * Integration tests that run learners through a real exam and then check the rows the statistics,
 * assignment, clean-up and recommendation queries return. Run drives a TestSessionContext from the
 * preparing state through one question state per question to the executing state and finishes the
 * test. Close then evicts the session from DataLayerCache, reloads it through DataLayerDb and
 * saves its statistics. Each test first builds a mandator, an author, questions and an exam
 * through statically imported helpers, then runs learners and asserts on the results. The Database
 * collection keeps these tests from running in parallel with others in that collection, which
 * share the same tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.TestExecution;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;
using static Veldabex.BizObjects.Tests.TestEngineDatabaseTests;
using TasTest = Veldabex.BizObjects.Tas.Tests.Test;
using TestSession = Veldabex.BizObjects.Tas.Tests.TestSession;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The test engine's statistics, assignments, session upkeep and learning recommendations through DataLayerDb and the
    /// print rendering, on sessions the tests run and close, each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class TestEngineStatsDatabaseTests
    {
        /// <summary>Closes the finished session as the host does: its statistics are saved.</summary>
        private static TestSession Close(DataLayerDb dl, Guid sessionId)
        {
            // The session is evicted from DataLayerCache before it is loaded, so the load does not
            // hand back the instance the run left in the cache.
            DataLayerCache.Instance.RemoveTestSession(sessionId);
            TestSession session = dl.GetTestSession(sessionId, SerializeOptions.Default);
            dl.SaveTestSessionStatistics(session);
            return session;
        }

        /// <summary>
        /// A learner's run through the test (see TestEngineDatabaseTests.Run) in which he answers the questions of
        /// <paramref name="right"/> right and the others wrong, in whatever order they are asked.
        /// </summary>
        private static Guid Run(int learner, Guid testId, int questions, params Question[] right)
        {
            // Every run opens a new session for the learner on testId; the four Guid.Empty ids,
            // the first of which the module test fills with its module id, leave this session
            // outside any module.
            var context = new TestSessionContext(new DataLayerDb(), learner, testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            ((TestSessionStatePreparing)context.State).StartTest();
            // The count must match the number of questions the test asks, because each pass casts
            // the state to the question state; the current question is read each time, so the
            // order in which questions come does not matter.
            for (int i = 0; i < questions; i++)
            {
                var question = context.TestSession.CurrentPart.CurrentQuestion;
                // A question is answered right only when its Id is among right; with no right
                // questions given, every answer is wrong.
                Guid chosen = AnswerPart(question.Question, right.Any(q => q.Id == question.Id));
                ((QuestionPartChoice)question.Question.QuestionElements[0]).Answers.Add(AnswerChoice.New(chosen));
                // The answer is saved with the session before moving on, so it is in the stored
                // session when the test is finished.
                context.SaveCurrentTestSession(question, true);
                ((TestSessionStateQuestions)context.State).MoveToNextQuestion();
            }
            ((TestSessionStateExecuting)context.State).FinishTest(false, false);
            // The session is finished but its statistics are not saved yet; callers pass the id to
            // Close when they need them.
            return context.TestSession.Id;
        }

        /// <summary>
        /// Values are compared as text, so a Guid or int column matches a Guid or int argument;
        /// Single throws when no row or more than one row matches.
        /// </summary>
        private static DataRow Row(DataTable table, string column, object value) =>
            table.Rows.Cast<DataRow>().Single(r => r[column].ToString() == value.ToString());

        [Fact]
        public void SessionAndQuestionStatisticsAndDiscrepancyAnalysisAfterTwoLearners()
        {
            // Ada answers both questions right (100 %), Bob only the first (50 %).
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            TasTest exam = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second);
            Guid testId = exam.Id.Value, categoryId = exam.TestParts[0].QuestionBlocks[0].BasePool.QuestionCategoryId;
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            Close(dl, Run(ada, testId, 2, first, second));
            Guid bobSession = Close(dl, Run(bob, testId, 2, first)).Id;

            DataRow session = dl.GetStatsTestSessions(bobSession).Rows.Cast<DataRow>().Single();
            // Bob's one right answer of two gives pctQuestions 50, and his session still counts as
            // passed.
            Assert.Equal(new object[] { bob, testId, 50m, 1 },
                new object[] { Convert.ToInt32(session["user_id"]), session["test_id"], Convert.ToDecimal(session["pctQuestions"]), Convert.ToInt32(session["passed"]) });

            DataTable byQuestion = dl.GetStatsTestSessionQuestionStatisticsByTest(testId, null, true);
            // Both learners answered the first question right, giving 2, but only Ada answered the
            // second right, giving 1.
            Assert.Equal(new[] { 2, 1 }, new[] { first, second }.Select(q => Convert.ToInt32(Row(byQuestion, "question_id", q.Id)["correctCount"])));
            // For the second question, one correct answer out of two gives a solutionRate of 50.
            Assert.Equal(50m, Convert.ToDecimal(Row(dl.GetStatsTestSessionQuestionStatistics(author.UserId, new List<Guid> { testId }, null, null, false),
                "question_id", second.Id)["solutionRate"]));
            Assert.Equal(1, Convert.ToInt32(Row(dl.GetStatsQuestionCategoryStatistics(categoryId, null, null), "question_id", second.Id)["incorrectCount"]));
            Assert.Equal(2, dl.GetStatsQuestionsIdsByType(categoryId, Question.QuestionType.SingleChoice, null, null).Rows.Count);
            // Only Bob chose the wrong answer of the second question, so it was selected once.
            Assert.Equal(1, dl.GetStatsAnswerPartSelectedCount(AnswerPart(second, false), null, null));
            // An upper date bound of tomorrow keeps both choices of the first question's right
            // answer; a lower bound of tomorrow, in the next line, leaves none.
            Assert.Equal(2, dl.GetStatsAnswerPartSelectedCount(AnswerPart(first, true), null, DateTime.Now.AddDays(1)));
            Assert.Equal(0, dl.GetStatsAnswerPartSelectedCount(AnswerPart(first, true), DateTime.Now.AddDays(1), null));

            // Ada (100 %) answered the second question right, Bob (50 %) wrong: it separates them by 50 points.
            DataRow analysis = dl.GetStatsDiscrepancyAnalysisForQuestion(second.Id).Rows.Cast<DataRow>().Single();
            Assert.Equal(new[] { 2m, 1m, 50m, 100m, 50m, 50m }, new[] { "answeredCount", "correctCount", "solutionRate", "avgPctCorrect", "avgPctIncorrect",
                "discrepancy" }.Select(c => Convert.ToDecimal(analysis[c])));
            DataTable category = dl.GetStatsDiscrepancyAnalysisForQuestionCategory(categoryId);
            Assert.Equal(2, category.Rows.Count);
            // Nobody answered the first question wrong, so no discrepancy can be computed for it
            // and the column is DBNull.
            Assert.Equal(DBNull.Value, Row(category, "question_id", first.Id)["discrepancy"]);

            // Bob's statistics are deleted: his answers leave the counters.
            dl.DeleteStatsTestSession(bobSession);
            // With Bob's statistics gone, only Ada's answer to the second question remains: one
            // answered and one correct.
            DataRow left = Row(dl.GetStatsTestSessionQuestionStatisticsByTest(testId, null, true), "question_id", second.Id);
            Assert.Equal(new[] { 1, 1 }, new[] { "answeredCount", "correctCount" }.Select(c => Convert.ToInt32(left[c])));
            // GetQuestionStatistics reflects the deletion as well: one correct answer and no wrong
            // ones.
            dl.GetQuestionStatistics(second.Id, out int correct, out int wrong);
            Assert.Equal(new[] { 1, 0 }, new[] { correct, wrong });
            Assert.Empty(dl.GetStatsTestSessions(bobSession).Rows);
        }

        [Fact]
        public void QuestionBankItemIsPrintedWithTheShareOfEachAnswerChosen()
        {
            // Of four learners, three answer right and Max answers wrong, so the shares expected
            // in the print are 3 of 4 = 75 % and 1 of 4 = 25 %.
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question question = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            TasTest exam = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, question);
            Guid testId = exam.Id.Value;
            foreach (string learner in new[] { "ada", "bob", "eve" })
                Close(dl, Run(NewUser(mandator, learner), testId, 1, question));
            Close(dl, Run(NewUser(mandator, "max"), testId, 1));

            var html = new System.IO.StringWriter();
            new PrintQuestionRendering(dl) { AppUser = author }.RenderObjectToWriter(question.Id.ToString(), 1031, new PrintOptions(), html, null);
            Assert.Contains("A = 75%", html.ToString());
            Assert.Contains("B = 25%", html.ToString());
            // The rendering also names the exam the question is used in, which the end of this
            // test checks from the other side.
            Assert.Contains("Safety exam (d)", html.ToString());

            // Removed from the exam (its pool keeps the question as deleted), the question is in no test.
            exam.TestParts[0].QuestionBlocks[0].BasePool.AddQuestionId(question.Id, Tas.Tests.QuestionPool.AssignmentMode.Deleted);
            exam.Save(SerializeOptions.Default, author);
            Assert.Empty(dl.GetTestTableByQuestion(question.Id).Rows);
        }

        [Fact]
        public void LearnersTestStatusActivityAndSessionsByUserAndTargetGroup()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            Guid testId = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second).Id.Value;
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob"), eve = NewUser(mandator, "eve");
            // Ada's last name and division are set so that the search texts "lovel" and "safe"
            // used further down find her.
            Sql("UPDATE tblUsers SET firstname = 'Ada', lastname = 'Lovelace', division = 'Safety' WHERE user_id = @ada", new { ada });
            Assert.True(BOUserItemAssignment.CreateDirectAssignment(ada, testId));
            Assert.True(BOUserItemAssignment.CreateDirectAssignment(eve, testId));
            // Ada's first run is finished but never closed, so its statistics are not saved; it
            // still counts toward her executions.
            Run(ada, testId, 2);
            Close(dl, Run(ada, testId, 2, first, second));
            Close(dl, Run(bob, testId, 2, first));

            // Eve is assigned the test but has not run it yet.
            DataTable status = dl.GetUserTestStatus(author.UserId, mandator.Id, null, testId, null, null, false, true, true);
            // Bob is listed because he ran the test, and Eve because it is assigned to her, though
            // she has no session.
            Assert.Equal(new[] { ada, bob, eve }.OrderBy(u => u), status.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["user_id"])).OrderBy(u => u));
            DataRow adas = Row(status, "user_id", ada);
            // Ada passed with 100 % and ran the test twice, the unclosed run included.
            Assert.Equal(new[] { 1m, 100m, 2m }, new[] { "passed", "pctQuestions", "executionCount" }.Select(c => Convert.ToDecimal(adas[c])));
            Assert.Equal(DBNull.Value, Row(status, "user_id", eve)["passed"]);
            // With the last flag set to false, Eve's row, which has no session, is left out,
            // leaving two rows.
            Assert.Equal(2, dl.GetUserTestStatus(author.UserId, mandator.Id, null, testId, null, null, false, true, false).Rows.Count);

            int found = 0;
            // The lowercase "lovel" and "safe" find Lovelace and Safety, and the ten-row first
            // page holds Ada alone; found is set through ref to the total match count.
            DataRow activity = dl.GetUserTestActivity(author.UserId, testId, "lovel", null, null, false, true, "safe", null, 10, 1, ref found, "lastname", false)
                .Rows.Cast<DataRow>().Single();
            // Both of Ada's runs were finished by Run, so sessionCount and finishedCount are both
            // 2.
            Assert.Equal(new[] { ada, 2, 2 }, new[] { "user_id", "sessionCount", "finishedCount" }.Select(c => (int)activity[c]));
            Assert.Equal(1, found);
            // Without filters, found counts Ada and Bob, the two users with sessions, even though
            // a page size of 1 returns only one row.
            dl.GetUserTestActivity(author.UserId, testId, null, null, null, false, true, null, null, 1, 2, ref found, "sessionCount", true);
            Assert.Equal(2, found);

            // Only Ada's sessions belong to a test assigned to her; Bob's are his though the test is not assigned to him.
            Assert.Single(dl.GetStatsTestSessionsAssignedToUser(ada, true, true).Rows);
            Assert.Empty(dl.GetStatsTestSessionsAssignedToUser(bob, true, true).Rows);
            Assert.Single(dl.GetStatsTestSessionsAssignedToUser(bob, false, true).Rows);

            // The new id is one above the current maximum, or 1 when the table is empty.
            int targetGroup = Scalar<int>("SELECT IFNULL(MAX(id), 0) + 1 FROM tblTargetGroups");
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (@targetGroup, UUID(), @mandator, 'Wardens')",
                new { targetGroup, mandator = mandator.Id.ToString() });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (@targetGroup, @bob)", new { targetGroup, bob });
            // Bob is found through his membership in the target group; changing the eleventh
            // argument to true in the next assertion leaves no rows.
            DataRow bobs = dl.GetStatsTestSessionsAssignedToTargetGroup(author.UserId, mandator.Id, targetGroup, testId, null, false, true, null,
                null, null, null, true, true).Rows.Cast<DataRow>().Single();
            Assert.Equal(bob, Convert.ToInt32(bobs["user_id"]));
            Assert.Empty(dl.GetStatsTestSessionsAssignedToTargetGroup(author.UserId, mandator.Id, targetGroup, testId, null, false, true, null,
                null, null, true, true, true).Rows);
        }

        [Fact]
        public void TestsByModuleTargetGroupAndLearner()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question question = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            TasTest exam = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, question);
            Guid examId = exam.Id.Value;
            Guid exerciseId = SaveExam(dl, mandator, author, TasTest.TestMode.Exercise, question).Id.Value;
            Guid moduleId = Guid.NewGuid();
            Sql("INSERT INTO tblModules (id, mandator_id, title) VALUES (@moduleId, @mandator, 'Fire safety')",
                new { moduleId = moduleId.ToString(), mandator = mandator.Id.ToString() });
            // The exam is applied with 2 and the exercise with 1; the two module queries below
            // return them in opposite orders.
            dl.ApplyTestToSeminar(examId, moduleId, null, null, false, 2, false);
            dl.ApplyTestToSeminar(exerciseId, moduleId, null, null, false, 1, false);
            dl.ApplyTestToEduOffer(examId, 7);
            int bob = NewUser(mandator, "bob");
            // Bob starts the exam inside the module and does not finish it until later, so the
            // exam has one user and his last session is still Active.
            var context = new TestSessionContext(dl, bob, examId, moduleId, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            ((TestSessionStatePreparing)context.State).StartTest();

            // Filtering on the Exam mode leaves the exercise out, so only the exam row is
            // returned.
            DataTable exams = dl.GetTasTestsByModule(moduleId, new List<TasTest.TestMode> { TasTest.TestMode.Exam }, true, true);
            Assert.Equal(1, Convert.ToInt32(Row(exams, "id", examId)["userCount"]));
            Assert.Single(exams.Rows);
            Assert.Equal(new[] { examId, exerciseId }, dl.GetTestTableByModule(moduleId, true).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            Assert.Equal("Fire safety", Assert.Single(dl.GetTasAssignedTestModules(examId, true).Rows.Cast<DataRow>())["title"]);
            Assert.Equal(7, Convert.ToInt32(Assert.Single(dl.GetTasAssignedModuleEduOffers(moduleId).Rows.Cast<DataRow>())["eduOffer_id"]));
            DataTable bobsInModule = dl.GetExercisesExamsBySeminarAndUser(moduleId, bob, 1031);
            Assert.Equal(new[] { exerciseId, examId }, bobsInModule.Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            Assert.Equal((int)TestSession.TestSessionState.Active, Convert.ToInt32(Row(bobsInModule, "id", examId)["lastTestSessionState"]));

            // The exam is offered to Bob's target group, and he may run it once.
            int targetGroup = Scalar<int>("SELECT IFNULL(MAX(id), 0) + 1 FROM tblTargetGroups");
            Sql("INSERT INTO tblTargetGroups (id, versioning_id, mandator_id, title) VALUES (@targetGroup, UUID(), @mandator, 'Wardens')",
                new { targetGroup, mandator = mandator.Id.ToString() });
            Sql("INSERT INTO tblTargetGroupUsers (targetGroup_id, user_id) VALUES (@targetGroup, @bob)", new { targetGroup, bob });
            Sql("INSERT INTO tblItemEduCatalogTargetGroups (item_id, targetGroup_id) VALUES (@examId, @targetGroup)", new { examId = examId.ToString(), targetGroup });
            // With at most one execution, the exam is still offered to Bob while his session is
            // open; once finished, it drops from GetTestsByLearner and only the call with true
            // lists it, with one execution.
            Sql("UPDATE tblTasTests SET maximumExecutions = 1 WHERE test_id = @examId", new { examId = examId.ToString() });
            Assert.Equal(examId, (Guid)Assert.Single(dl.GetTestsByTargetGroup(targetGroup).Rows.Cast<DataRow>())["id"]);
            Assert.Equal(examId, (Guid)Assert.Single(dl.GetTestsByLearner(bob).Rows.Cast<DataRow>())["id"]);
            ((TestSessionStateExecuting)context.State).FinishTest(false, false);
            Assert.Empty(dl.GetTestsByLearner(bob).Rows);
            Assert.Equal(1, Convert.ToInt32(Assert.Single(dl.GetTestsByLearner(bob, true).Rows.Cast<DataRow>())["executionCount"]));
        }

        [Fact]
        public void OldAndUnusedSessionsAreCleanedUpAndMissingStatisticsFilled()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            Guid testId = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second).Id.Value;
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob"), eve = NewUser(mandator, "eve");
            // Ada's run is finished but not closed, so it has no statistics until Close is called
            // below.
            Guid finished = Run(ada, testId, 2, first);

            // Eve opened the test yesterday but never started it; Bob answered a question 40 days ago and left.
            Guid unused = new TestSessionContext(dl, eve, testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true).TestSession.Id;
            Sql("UPDATE tblTasTestSessions SET created = NOW(3) - INTERVAL 1 DAY WHERE id = @unused", new { unused = unused.ToString() });
            var bobs = new TestSessionContext(dl, bob, testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            ((TestSessionStatePreparing)bobs.State).StartTest();
            bobs.SaveCurrentTestSession(bobs.TestSession.CurrentPart.CurrentQuestion, true);
            Guid old = bobs.TestSession.Id;
            // Bob's started session is given a last ping and start 40 days old.
            Sql("UPDATE tblTasTestSessions SET lastPing = NOW(3) - INTERVAL 40 DAY, startDate = NOW(3) - INTERVAL 40 DAY WHERE id = @old", new { old = old.ToString() });

            // Other tests' sessions in the shared tables may be removed too, so only a lower bound
            // is asserted.
            Assert.True(dl.DeleteUnusedTestSessionsPhysical() >= 1);
            Assert.Equal(0, Scalar<int>("SELECT COUNT(*) FROM tblTasTestSessions WHERE id = @unused", new { unused = unused.ToString() }));
            // The results are narrowed to these two sessions because the shared tables may hold
            // others; the 40-day-old session passes the 30-day limit, and the finished one is not
            // listed as open.
            Assert.Equal(new[] { old }, dl.GetOldOpenTestSessions(30).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]).Where(id => id == old || id == finished));
            // A 50-day limit is longer than the session's 40 days, so it is not listed.
            Assert.DoesNotContain(dl.GetOldOpenTestSessions(50).Rows.Cast<DataRow>(), r => (Guid)r["id"] == old);
            // As in Close, the cached copy is evicted before the session is acted on through the
            // database.
            DataLayerCache.Instance.RemoveTestSession(old);
            dl.CloseOpenTestSession(old);

            // Ada's session was finished without statistics; the host saves them.
            Assert.Equal(new[] { finished }, dl.GetClosedTestSessionsWithoutStats(mandator.Id).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            Close(dl, finished);
            Assert.Empty(dl.GetClosedTestSessionsWithoutStats(mandator.Id).Rows);

            // Her question rows went missing; the host fills them in again.
            Sql("DELETE FROM tblTasStatsTestSessionQuestions WHERE testsession_id = @finished", new { finished = finished.ToString() });
            Assert.Equal(new[] { finished }, dl.GetStatsTestSessionsWithMissingQuestionStats(mandator.Id).Rows.Cast<DataRow>().Select(r => (Guid)r["id"]));
            dl.SaveMissingTestSessionStatistics(dl.GetTestSession(finished, SerializeOptions.Default));
            Assert.Empty(dl.GetStatsTestSessionsWithMissingQuestionStats(mandator.Id).Rows);
            DataTable filled = dl.GetStatsTestSessionQuestionStatisticsByTest(testId, finished, true);
            // The rows are rebuilt from the stored answers: the first question right (1) and the
            // second wrong (0).
            Assert.Equal(new[] { 1, 0 }, new[] { first, second }.Select(q => Convert.ToInt32(Row(filled, "question_id", q.Id)["correctCount"])));
        }

        [Fact]
        public void SessionLeavesTheRecommendationsOfTheLearningTargetsMissed()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            TasTest exam = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second);
            // The flag is saved on the exam before any session runs.
            exam.GenerateLearnwayRecommendations = true;
            exam.Save(SerializeOptions.Default, author);
            QuestionCategoryLearningTarget target = QuestionCategoryLearningTarget.New(Guid.NewGuid());
            target.MandatorId = mandator.Id;
            target.Name = Text("Give first aid");
            // Only the second question belongs to the target, which recommends one item of the
            // wbt.
            target.AddQuestion(second);
            Guid wbt = Guid.NewGuid();
            target.AddNewRecommendation(wbt, "sco-bandage");
            dl.SaveQuestionCategory(target, new SerializeOptions(), author.UserId);
            int ada = NewUser(mandator, "ada"), bob = NewUser(mandator, "bob");
            // Ada misses the second question and so the target; Bob answers both right and misses
            // nothing.
            Guid adaSession = Close(dl, Run(ada, exam.Id.Value, 2, first)).Id;
            Close(dl, Run(bob, exam.Id.Value, 2, first, second));

            // Recommendations are keyed by the wbt id, each with its list of items.
            Assert.Equal(new[] { "sco-bandage" }, dl.GetLearningRecommendations(adaSession, null)[wbt]);
            Assert.Equal(new[] { target.Id }, dl.GetLearningTargetIds(adaSession));
            Assert.Equal(new[] { "sco-bandage" }, dl.GetPossibleLearningRecommendations(exam.Id.Value)[wbt]);
            Assert.True(dl.ExistLRforUser(exam.Id.Value, ada, false));
            // Bob, who missed no target, has no recommendation.
            Assert.False(dl.ExistLRforUser(exam.Id.Value, bob, true));
            DataRow recommended = Assert.Single(dl.GetLearningRecommendations(ada, 1031, 0, false).Rows.Cast<DataRow>());
            // Ada's single recommendation refers to the exam and has status 0.
            Assert.Equal(new object[] { exam.Id.Value, 0 }, new object[] { recommended["test_id"], Convert.ToInt32(recommended["status"]) });
            Assert.Empty(dl.GetLearningRecommendations(bob, 1031, 0, false).Rows);

            // The learning target recommends more later: the update takes it into Ada's session.
            target.AddNewRecommendation(wbt, "sco-recovery-position");
            dl.SaveQuestionCategory(target, new SerializeOptions(), author.UserId);
            dl.UpdateTestSessonLearningRecommendations(mandator.Id, out int updated, author.UserId);
            Assert.Equal(1, updated);
            Assert.Equal(new[] { "sco-bandage", "sco-recovery-position" }, dl.GetLearningRecommendations(adaSession, ada)[wbt]);
        }
    }
}
