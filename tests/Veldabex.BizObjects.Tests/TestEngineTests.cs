/*
 * Tests the question-test engine against an in-memory data layer. It covers question selection by
 * difficulty and pool limits, answer evaluation for choice and hotspot questions, scoring of a
 * session part and its XML round trip, the session state machine's transitions and navigation, and
 * permission inheritance along a category chain. MemoryDataLayer replaces the database reads and
 * writes with dictionaries and a list, so selectors, sessions and contexts built on it see only
 * what each test puts in. The helpers ChoiceQuestion, Pool, Goal, Answered and RunningSession
 * build the fixtures, and each test makes its own data layer, so no state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Permissions;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.TestExecution;
using Xunit;
using QuestionBlock = Veldabex.BizObjects.Tas.Tests.QuestionBlock;
using QuestionPool = Veldabex.BizObjects.Tas.Tests.QuestionPool;
using QuestionSelectorOrderedTest = Veldabex.BizObjects.Tas.Tests.QuestionSelectorOrderedTest;
using QuestionSelectorPoll = Veldabex.BizObjects.Tas.Tests.QuestionSelectorPoll;
using TasTest = Veldabex.BizObjects.Tas.Tests.Test;
using TestSession = Veldabex.BizObjects.Tas.Tests.TestSession;
using TestSessionPart = Veldabex.BizObjects.Tas.Tests.TestSessionPart;
using TestPart = Veldabex.BizObjects.Tas.Tests.TestPart;
using TestSessionQuestion = Veldabex.BizObjects.Tas.Tests.TestSessionQuestion;

namespace Veldabex.BizObjects.Tests
{
    public class TestEngineTests
    {
        /// <summary>
        /// The database data layer with what these tests read and write held in memory.
        /// </summary>
        internal class MemoryDataLayer : DataLayerDb
        {
            /// <summary>
            /// Questions keyed by id; Add fills this and GetQuestion reads it.
            /// </summary>
            public readonly Dictionary<Guid, Question> Questions = new Dictionary<Guid, Question>();
            public readonly Dictionary<Guid, QuestionCategory> Categories = new Dictionary<Guid, QuestionCategory>();
            /// <summary>
            /// Permission entries per object id; an object with no key has no entries of its own.
            /// </summary>
            public readonly Dictionary<Guid, List<PermissionInfo>> Permissions = new Dictionary<Guid, List<PermissionInfo>>();
            /// <summary>
            /// Every save appends, so the same session can appear several times; the last entry is
            /// the newest save.
            /// </summary>
            public readonly List<TestSession> SavedSessions = new List<TestSession>();
            /// <summary>
            /// The one test every GetTest overload returns, whatever id or session is asked for.
            /// </summary>
            public TasTest Test;

            public override Question GetQuestion(Guid questionId, SerializeOptions options) => Questions.TryGetValue(questionId, out var q) ? q : null;
            public override QuestionCategory GetQuestionCategory(Guid categoryId, SerializeOptions options) => Categories.TryGetValue(categoryId, out var c) ? c : null;
            /// <summary>
            /// A missing object reads as an empty list rather than null, which the permission test
            /// needs for the leaf category that has no entries.
            /// </summary>
            public override List<PermissionInfo> GetPermissions(Guid objectId) => Permissions.TryGetValue(objectId, out var p) ? p : new List<PermissionInfo>();
            public override void SaveTestSession(TestSession ts, SerializeOptions options) => SavedSessions.Add(ts);
            /// <summary>
            /// FindLast makes the most recent save win; a session never saved gives null.
            /// </summary>
            public override TestSession GetTestSession(Guid testsession_id, SerializeOptions options) => SavedSessions.FindLast(s => s.Id == testsession_id);
            public override TasTest GetTest(Guid test_id, SerializeOptions options) => Test;
            public override TasTest GetTest(TestSession testSession, SerializeOptions options) => Test;

            /// <summary>
            /// Builds a choice question, sets its difficulty and lock flag and registers it by id
            /// so GetQuestion can find it. The indexer overwrites any question already stored under
            /// the same id.
            /// </summary>
            public Question Add(Question.QuestionDifficulty difficulty, bool locked = false)
            {
                Question q = ChoiceQuestion(out _, out _);
                q.Difficulty = difficulty;
                q.Locked = locked;
                Questions[q.Id] = q;
                return q;
            }
        }

        /// <summary>
        /// A single choice question with a right and a wrong answer part.
        /// </summary>
        internal static Question ChoiceQuestion(out AnswerPartChoice right, out AnswerPartChoice wrong)
        {
            // The right choice is specified as to be chosen (true) and the wrong one as not to be
            // chosen (false), so a full answer picks the right one and leaves the wrong one.
            Question q = Question.New(Question.QuestionType.SingleChoice);
            QuestionPartChoice part = QuestionPartChoice.New();
            right = AnswerPartChoice.New();
            wrong = AnswerPartChoice.New();
            part.LayoutableElements.Add(right);
            part.LayoutableElements.Add(wrong);
            part.AnswerSpecifications.Add(AnswerChoiceSpecification.New(AnswerChoice.New(right.Id), true));
            part.AnswerSpecifications.Add(AnswerChoiceSpecification.New(AnswerChoice.New(wrong.Id), false));
            q.AddElement(part);
            return q;
        }

        /// <summary>
        /// The cast assumes the first element is a choice part, which holds for questions from
        /// ChoiceQuestion; any other first element makes the cast throw.
        /// </summary>
        private static QuestionPartChoice PartOf(Question q) => (QuestionPartChoice)q.QuestionElements[0];

        /// <summary>
        /// Ids are added in argument order, and the ordered-selector tests rely on that order for
        /// their expected lists.
        /// </summary>
        private static QuestionPool Pool(params Question[] questions)
        {
            QuestionPool pool = QuestionPool.New();
            foreach (Question q in questions)
                pool.AddQuestionId(q.Id, QuestionPool.AssignmentMode.Randomly);
            return pool;
        }

        /// <summary>
        /// Share per difficulty in percent, e.g. Goal(25, 25, 50) for four questions asks for one
        /// easy, one middle and two hard.
        /// </summary>
        private static Dictionary<Question.QuestionDifficulty, int> Goal(int easy, int middle, int hard) =>
            new Dictionary<Question.QuestionDifficulty, int>
            {
                { Question.QuestionDifficulty.Easy, easy },
                { Question.QuestionDifficulty.Middle, middle },
                { Question.QuestionDifficulty.Hard, hard }
            };

        [Fact]
        public void OrderedSelectorSplitsByDifficultyAndKeepsPoolOrder()
        {
            var dl = new MemoryDataLayer();
            var e1 = dl.Add(Question.QuestionDifficulty.Easy);
            var h1 = dl.Add(Question.QuestionDifficulty.Hard);
            var e2 = dl.Add(Question.QuestionDifficulty.Easy);
            var m1 = dl.Add(Question.QuestionDifficulty.Middle);
            var e3 = dl.Add(Question.QuestionDifficulty.Easy);
            var h2 = dl.Add(Question.QuestionDifficulty.Hard);
            // Pool order is e1, h1, e2, m1, e3, h2, so easy questions lead and the two hard ones
            // are split apart.
            var pool = Pool(e1, h1, e2, m1, e3, h2);
            var selector = new QuestionSelectorOrderedTest(pool, dl, Guid.Empty, TasTest.MixQuestionsMode.OrderQuestions);

            // 4 questions at 25/25/50: one easy, one middle, two hard, in pool order.
            var selected = selector.SelectQuestions(4, Goal(25, 25, 50), new List<Guid>());

            // The first easy, first middle and both hard questions are taken, and they come back
            // in pool order rather than grouped by difficulty; e2 and e3 stay out because the easy
            // share is one.
            Assert.Equal(new List<Guid> { e1.Id, h1.Id, m1.Id, h2.Id }, selected);
        }

        [Fact]
        public void OrderedSelectorFillsAShortDifficultyFromTheRestAndHonoursAPoolsMaximum()
        {
            var dl = new MemoryDataLayer();
            var e1 = dl.Add(Question.QuestionDifficulty.Easy);
            var e2 = dl.Add(Question.QuestionDifficulty.Easy);
            var e3 = dl.Add(Question.QuestionDifficulty.Easy);
            var m1 = dl.Add(Question.QuestionDifficulty.Middle);
            var root = Pool(e1, e2, e3);
            // Limits how many of the root's own questions may be taken; m1 from the child still
            // joins, so the child's picks do not count against it.
            root.UserMax = 2;
            root.AddChildPool(Pool(m1));
            var selector = new QuestionSelectorOrderedTest(root, dl, Guid.Empty, TasTest.MixQuestionsMode.OrderQuestions);

            // All hard asked for, none there: the rest fills up, the root giving at most 2.
            var selected = selector.SelectQuestions(4, Goal(0, 0, 100), new List<Guid>());

            // Only three come back although four are asked for: once the root has given two, no
            // questions remain.
            Assert.Equal(new List<Guid> { e1.Id, e2.Id, m1.Id }, selected);
        }

        [Fact]
        public void OrderedSelectorCountsEarlierPicksTowardsAPoolsMaximumAndSkipsExcludedQuestions()
        {
            var dl = new MemoryDataLayer();
            var e1 = dl.Add(Question.QuestionDifficulty.Easy);
            var e2 = dl.Add(Question.QuestionDifficulty.Easy);
            var e3 = dl.Add(Question.QuestionDifficulty.Easy);
            var m1 = dl.Add(Question.QuestionDifficulty.Middle);
            var m2 = dl.Add(Question.QuestionDifficulty.Middle);
            // Once e1 is picked, e2 may no longer join the selection.
            e1.ExcludingQuestions.Add(e2.Id);
            var root = Pool(e1, e2, e3);
            root.UserMax = 2;
            root.AddChildPool(Pool(m1, m2));
            var selector = new QuestionSelectorOrderedTest(root, dl, Guid.Empty, TasTest.MixQuestionsMode.OrderQuestions);

            // e1 is picked as the easy quarter; the fill-up skips e2, which e1 excludes, and stops
            // the root at its maximum of 2.
            var selected = selector.SelectQuestions(4, Goal(25, 0, 75), new List<Guid>());

            // The root's questions come before the child's, and e1 from the easy share counts
            // towards the root's maximum of 2, so only e3 joins it.
            Assert.Equal(new List<Guid> { e1.Id, e3.Id, m1.Id, m2.Id }, selected);
        }

        [Fact]
        public void PollSelectorTakesPoolOrderSkippingLockedAndCollectsExclusions()
        {
            var dl = new MemoryDataLayer();
            var q1 = dl.Add(Question.QuestionDifficulty.Hard);
            var locked = dl.Add(Question.QuestionDifficulty.Easy, locked: true);
            var q2 = dl.Add(Question.QuestionDifficulty.Easy);
            var deleted = dl.Add(Question.QuestionDifficulty.Easy);
            var q3 = dl.Add(Question.QuestionDifficulty.Middle);
            var inLockedPool = dl.Add(Question.QuestionDifficulty.Middle);
            // This id belongs to no question; it only has to reach the exclusions list.
            Guid excluded = Guid.NewGuid();
            q2.ExcludingQuestions.Add(excluded);
            var root = Pool(q1, locked, q2, deleted);
            // The same question is added again with the Deleted mode, and the expected result
            // leaves it out.
            root.AddQuestionId(deleted.Id, QuestionPool.AssignmentMode.Deleted);
            var lockedPool = Pool(inLockedPool);
            // The question in this locked child pool is left out, just like the locked question in
            // the root.
            lockedPool.Locked = true;
            root.AddChildPool(lockedPool);
            root.AddChildPool(Pool(q3));
            var exclusions = new List<Guid>();
            var selector = new QuestionSelectorPoll(root, dl, Guid.Empty, TasTest.MixQuestionsMode.MixQuestions);

            // The goal asks for easy only, yet the hard q1 and the middle q3 are taken, so this
            // selector goes by pool order, not by difficulty.
            var selected = selector.SelectQuestions(10, Goal(100, 0, 0), exclusions);

            Assert.Equal(new List<Guid> { q1.Id, q2.Id, q3.Id }, selected);
            // The exclusions q2 carries are added to the list the caller passes in.
            Assert.Equal(new List<Guid> { excluded }, exclusions);
            // A fresh selector with a count of 2 stops after the first two, and null is accepted
            // in place of the exclusions list.
            Assert.Equal(new List<Guid> { q1.Id, q2.Id }, new QuestionSelectorPoll(root, dl, Guid.Empty, TasTest.MixQuestionsMode.MixQuestions).SelectQuestions(2, Goal(0, 0, 0), null));
        }

        /// <summary>
        /// Only choosing the right answer and leaving the wrong one counts; choosing both or
        /// neither fails.
        /// </summary>
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, true, false)]
        [InlineData(true, true, false)]
        [InlineData(false, false, false)]
        public void ChoiceAnswerIsJudgedAgainstItsSpecifications(bool chooseRight, bool chooseWrong, bool correct)
        {
            Question q = ChoiceQuestion(out var right, out var wrong);
            QuestionPartChoice part = PartOf(q);
            if (chooseRight)
                part.Answers.Add(AnswerChoice.New(right.Id));
            if (chooseWrong)
                part.Answers.Add(AnswerChoice.New(wrong.Id));

            q.Evaluate();

            Assert.Equal(correct, q.IsAnsweredCorrectly());
        }

        /// <summary>
        /// The target is at (100, 100) with 5 as its tolerance: (103, 96) is 3 and 4 away and
        /// counts as inside, while (106, 100) is 6 away on x and counts as outside.
        /// </summary>
        [Theory]
        [InlineData(100, 100, true)]
        [InlineData(103, 96, true)]
        [InlineData(106, 100, false)]
        public void HotspotAnswerIsRightOnlyInsideTheTarget(int x, int y, bool correct)
        {
            Question q = Question.New(Question.QuestionType.Hotspot);
            QuestionPartHotspot part = QuestionPartHotspot.New(AnswerElementHotspot.New(new MultilingualBinary()));
            part.AnswerSpecifications.Add(AnswerHotspotSpecification.New(AnswerHotspot.New(100, 100), 5));
            part.Answers.Add(AnswerHotspot.New(x, y));
            q.AddElement(part);

            q.Evaluate();

            Assert.Equal(correct, q.IsAnsweredCorrectly());
            // A miss leaves the one target specification in CorrectSpecNotMade; a hit leaves it
            // empty.
            Assert.Equal(correct ? 0 : 1, part.CorrectSpecNotMade.Count);
        }

        /// <summary>
        /// Wraps a choice question answered with either the right or the wrong choice and sets its
        /// state to Answered directly, without going through a session; it is not evaluated here.
        /// </summary>
        private static TestSessionQuestion Answered(bool right)
        {
            Question q = ChoiceQuestion(out var r, out var w);
            PartOf(q).Answers.Add(AnswerChoice.New(right ? r.Id : w.Id));
            var tsq = TestSessionQuestion.New(q);
            tsq.State = TestSessionQuestion.QuestionState.Answered;
            return tsq;
        }

        [Fact]
        public void SessionPartScoresItsEvaluatedQuestions()
        {
            TestSessionPart part = TestSessionPart.New();
            part.SessionQuestions.Add(Answered(true));
            part.SessionQuestions.Add(Answered(false));

            // Evaluating the part evaluates its questions before any of the getters below are
            // read.
            part.Evaluate();

            // Right: 1 point for the right choice, 0 for leaving the wrong one; wrong: nothing.
            Assert.Equal(1, part.GetScoring());
            // Two questions at one point each give a maximum of 2.
            Assert.Equal(2, part.GetScoringMax());
            Assert.Equal(1, part.GetCorrectQuestionCount());
            Assert.Equal(1, part.GetIncorrectQuestionCount());
            // Only the wrongly answered second question is listed.
            Assert.Equal(new List<Guid> { part.SessionQuestions[1].Question.Id }, part.GetIncorrectQuestionIds());
        }

        [Fact]
        public void SessionPartXmlReadsBackWhatItWrites()
        {
            TestSessionPart part = TestSessionPart.New();
            part.TimeLimit = 600;
            part.StartDate = new DateTime(2026, 3, 1, 10, 0, 0);
            part.HasPause = true;
            part.PauseTimeLimit = 120;
            part.PauseIsSkipable = false;
            part.SessionQuestions.Add(Answered(true));
            part.SessionQuestions.Add(Answered(false));
            part.Evaluate();
            // Makes the written XML carry the session questions, which the asserts on count, index
            // and correctness then read back.
            part.SerializeXMLWithTestSessionQuestions = true;

            var text = new StringWriter();
            var writer = new XmlTextWriter(text);
            part.ToXml(writer, SerializeOptions.Default);
            // Flushes the writer so the StringWriter holds the whole document before it is read.
            writer.Flush();
            TestSessionPart read = TestSessionPart.NewFromXml(new XmlTextReader(new StringReader(text.ToString())), SerializeOptions.Default);

            Assert.Equal(part.Id, read.Id);
            Assert.Equal(600, read.TimeLimit);
            Assert.Equal(part.StartDate, read.StartDate);
            Assert.True(read.HasPause);
            Assert.Equal(120, read.PauseTimeLimit);
            Assert.False(read.PauseIsSkipable);
            // The read-back part reports its session questions as complete.
            Assert.True(read.SessionQuestionsComplete);
            Assert.Equal(2, read.SessionQuestions.Count);
            // The second question reads back with index 1 within the part.
            Assert.Equal(1, read.SessionQuestions[1].IndexWithinPart);
            // The part is evaluated again after reading, so the score comes from the answers that
            // were read back.
            read.Evaluate();
            Assert.Equal(1, read.GetScoring());
            Assert.Equal(new List<bool?> { true, false }, read.SessionQuestions.ConvertAll(q => q.IsCorrectlyAnswered));
        }

        /// <summary>
        /// A running session of an exam with three parts of two questions each, the middle one
        /// with a pause, taken up by a new context.
        /// </summary>
        private static TestSessionContext RunningSession(out MemoryDataLayer dl)
        {
            // Three parts, each with one block whose base pool holds one easy and one hard
            // question; only the middle part (p == 1) has a pause.
            dl = new MemoryDataLayer();
            TasTest test = TasTest.New(Guid.NewGuid());
            test.MixQuestions = TasTest.MixQuestionsMode.OrderQuestions;
            for (int p = 0; p < 3; p++)
            {
                TestPart part = TestPart.New();
                part.HasPause = p == 1;
                QuestionBlock block = QuestionBlock.New();
                block.BasePool = Pool(dl.Add(Question.QuestionDifficulty.Easy), dl.Add(Question.QuestionDifficulty.Hard));
                part.QuestionBlocks.Add(block);
                test.TestParts.Add(part);
            }
            dl.Test = test;
            // The session is set active and saved before the context is made, because the context
            // is given the data layer and the session's id rather than the session itself.
            TestSession session = TestSession.New(test, dl, true);
            session.State = TestSession.TestSessionState.Active;
            dl.SaveTestSession(session, SerializeOptions.Default);
            return new TestSessionContext(dl, session.Id);
        }

        /// <summary>
        /// Finishing the last part ends the test, finishing the part with a pause pauses at that
        /// part, and finishing the first part moves to the second part's first question with the
        /// session still active.
        /// </summary>
        [Theory]
        [InlineData(2, TestSessionState.EState.Finished, 2, 1, TestSession.TestSessionState.Finished)]
        [InlineData(1, TestSessionState.EState.Paused, 1, 1, TestSession.TestSessionState.Paused)]
        [InlineData(0, TestSessionState.EState.Executing, 1, 0, TestSession.TestSessionState.Active)]
        public void FinishingAPartEndsTheTestPausesOrMovesOn(int partIndex, TestSessionState.EState state, int partAfter, int questionAfter, TestSession.TestSessionState sessionState)
        {
            var context = RunningSession(out var dl);
            context.TestSession.CurrentPartIndex = partIndex;
            // Question index 1 shows whether the part was kept (index still 1) or left (new part
            // at 0).
            context.TestSession.CurrentPart.CurrentQuestionIndex = 1;

            Assert.Equal(TestSessionState.EState.Executing, context.State.StateType);
            Assert.True(((TestSessionStateExecuting)context.State).FinishTest(false, false));

            Assert.Equal(state, context.State.StateType);
            Assert.Equal(partAfter, context.TestSession.CurrentPartIndex);
            Assert.Equal(questionAfter, context.TestSession.CurrentPart.CurrentQuestionIndex);
            Assert.Equal(sessionState, context.TestSession.State);
        }

        [Fact]
        public void FinishingWithFeedbackOnlyOrByTheUserKeepsThePart()
        {
            var context = RunningSession(out _);
            var executing = (TestSessionStateExecuting)context.State;

            // With true as the second argument, FinishTest returns false and the state stays
            // executing.
            Assert.False(executing.FinishTest(false, true));
            Assert.Equal(TestSessionState.EState.Executing, context.State.StateType);

            // Finishing by the user keeps part 0 and sets both the context state and the session
            // state to UserFinishedPart.
            Assert.True(executing.FinishTestPartByUser(false, false));
            Assert.Equal(TestSessionState.EState.UserFinishedPart, context.State.StateType);
            Assert.Equal(0, context.TestSession.CurrentPartIndex);
            Assert.Equal(TestSession.TestSessionState.UserFinishedPart, context.TestSession.State);
        }

        [Fact]
        public void ContinuingAfterAPauseStartsTheNextPartAndAfterTheLastFinishes()
        {
            var context = RunningSession(out var dl);
            // Part 1 has the pause, so finishing it leads to the paused state.
            context.TestSession.CurrentPartIndex = 1;
            ((TestSessionStateExecuting)context.State).FinishTest(false, false);
            var paused = (TestSessionStatePaused)context.State;

            // Continuing from the pause starts part 2, gives it a start date, sets the session
            // active again and saves it: the newest saved session is the context's own object.
            Assert.True(paused.ContinueTest());

            Assert.Equal(TestSessionState.EState.Executing, context.State.StateType);
            Assert.Equal(2, context.TestSession.CurrentPartIndex);
            Assert.NotNull(context.TestSession.CurrentPart.StartDate);
            Assert.Equal(TestSession.TestSessionState.Active, context.TestSession.State);
            Assert.Same(context.TestSession, dl.SavedSessions[dl.SavedSessions.Count - 1]);

            // Forcing the paused state at the last part shows that continuing there finishes the
            // test and sets an end date.
            context.ChangeState(TestSessionState.EState.Paused);
            Assert.True(((TestSessionStatePaused)context.State).ContinueTest());
            Assert.Equal(TestSessionState.EState.Finished, context.State.StateType);
            Assert.NotNull(context.TestSession.EndDate);
        }

        [Fact]
        public void CorrectionViewOpensAtTheFirstQuestionAndLeavesBackToFinished()
        {
            var context = RunningSession(out _);
            context.TestSession.CurrentPartIndex = 2;
            // The overview mode is switched on here so the test can check that the correction view
            // turns it off.
            context.OverviewMode = true;
            ((TestSessionStateExecuting)context.State).FinishTest(false, false);

            ((TestSessionStateFinished)context.State).MoveToCorrectionView();

            Assert.Equal(TestSessionState.EState.CorrectionView, context.State.StateType);
            Assert.Equal(0, context.TestSession.CurrentPartIndex);
            Assert.Equal(0, context.TestSession.CurrentPart.CurrentQuestionIndex);
            Assert.False(context.OverviewMode);
            Assert.True(context.CorrectionView);

            // FinishTest in the correction view returns false but still goes back to the finished
            // state and clears the correction flag.
            Assert.False(((TestSessionStateCorrectionView)context.State).FinishTest(false, false));
            Assert.Equal(TestSessionState.EState.Finished, context.State.StateType);
            Assert.False(context.CorrectionView);
        }

        [Fact]
        public void NavigationStopsAtTheFirstAndLastQuestionAndCrossesParts()
        {
            var context = RunningSession(out _);
            var questions = (TestSessionStateQuestions)context.State;
            var session = context.TestSession;

            // A new session starts at part 0, question 0, so there is nothing before it.
            Assert.False(questions.MoveToPrevQuestion());
            Assert.False(questions.MoveToPrevPart());
            Assert.True(questions.MoveToNextQuestion());
            Assert.Equal(1, session.CurrentPart.CurrentQuestionIndex);
            // Stepping past the last question of a part fails instead of moving into the next
            // part.
            Assert.False(questions.MoveToNextQuestion());

            Assert.True(questions.MoveToNextPart());
            Assert.Equal(1, session.CurrentPartIndex);
            Assert.Equal(0, session.CurrentPart.CurrentQuestionIndex);
            Assert.True(questions.MoveToPrevPart());
            Assert.Equal(0, session.CurrentPartIndex);
            // Going back to part 0 finds it at question 1, the index it had when it was left, not
            // at 0.
            Assert.Equal(1, session.CurrentPart.CurrentQuestionIndex);

            session.CurrentPartIndex = 2;
            // Part 2 is the last of three, so there is no next part.
            Assert.False(questions.MoveToNextPart());

            // Marking applies to the current question of the current part.
            questions.ToggleMark();
            Assert.True(session.CurrentPart.CurrentQuestion.Marked);
        }

        [Fact]
        public void CategoryPermissionIsInheritedFromTheNearestAncestorWithAnEntry()
        {
            var dl = new MemoryDataLayer();
            QuestionCategory root = QuestionCategory.New(Guid.NewGuid());
            QuestionCategory middle = QuestionCategory.New(Guid.NewGuid());
            QuestionCategory leaf = QuestionCategory.New(Guid.NewGuid());
            middle.ParentId = root.Id;
            leaf.ParentId = middle.Id;
            foreach (var c in new[] { root, middle, leaf })
                dl.Categories[c.Id] = c;
            // The root grants 7 and 8 with (true, false); the middle one grants only 8, with
            // (false, true); the leaf has no entries.
            dl.Permissions[root.Id] = new List<DataLayer.PermissionInfo> { new DataLayer.PermissionInfo(7, true, false), new DataLayer.PermissionInfo(8, true, false) };
            dl.Permissions[middle.Id] = new List<DataLayer.PermissionInfo> { new DataLayer.PermissionInfo(8, false, true) };

            var permissions = new QuestionCategoryPermissions(dl, leaf, false);

            // 7 has no entry on the leaf or the middle category, so the root's entry applies.
            Assert.True(permissions.HasPermission(7, true, false));
            // The middle category's entry for 8 overrides the root's, so the root's (true, false)
            // for 8 no longer applies to the leaf.
            Assert.False(permissions.HasPermission(8, true, false));
            // 7 asked with (false, false) is refused although the root grants it with (true,
            // false).
            Assert.False(permissions.HasPermission(7, false, false));
            // 9 has no entry anywhere in the chain.
            Assert.False(permissions.HasPermission(9, true, true));
            Assert.True(new QuestionCategoryPermissions(dl, middle, false).HasPermission(8, false, true));
        }
    }
}
