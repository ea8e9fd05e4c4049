/*
 * Runs the assessment engine's database work end to end: saving and reading tests and questions,
 * searching questions, invalidating the load-balanced cache, filling the detail tab, importing
 * question packages and test XML, running learner sessions, evaluating polls, drawing from random
 * pools and rendering a booklet. The static helpers build the data in a fixed order. Questions are
 * saved first, then a category that holds them, then a test item whose pools point at that
 * category and those question ids. Run and the session test drive TestSessionContext through its
 * states. Each state cast only works while the context is in that state, so StartTest,
 * MoveToNextQuestion and FinishTest must come in that order.
 */
using System;
using System.Linq;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Xunit;
using static Veldabex.BizObjects.Tests.DatabaseTests;
using QuestionBlock = Veldabex.BizObjects.Tas.Tests.QuestionBlock;
using QuestionPool = Veldabex.BizObjects.Tas.Tests.QuestionPool;
using TasTest = Veldabex.BizObjects.Tas.Tests.Test;
using TestGrade = Veldabex.BizObjects.Tas.Tests.TestGrade;
using TestImportExport = Veldabex.BizObjects.Tas.Tests.TestImportExport;
using TestPart = Veldabex.BizObjects.Tas.Tests.TestPart;
using TestSession = Veldabex.BizObjects.Tas.Tests.TestSession;
using TestSessionQuestion = Veldabex.BizObjects.Tas.Tests.TestSessionQuestion;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The test engine's jobs through DataLayerDb and the session context, against the database made from
    /// database/*.sql, each test with its own mandator.
    /// </summary>
    [Collection("Database")]
    public class TestEngineDatabaseTests
    {
        /// <summary>
        /// Wraps a string as a multilingual text under language id 1031. Every read in this class
        /// asks for GetText(1031) and gets it back.
        /// </summary>
        internal static PlainMultilingualText Text(string text)
        {
            var result = new PlainMultilingualText();
            result.AddText(text, 1031);
            return result;
        }

        /// <summary>
        /// Saves a choice question built by TestEngineTests.ChoiceQuestion into the mandator. The
        /// right answer part comes back through the out parameter. pollOnly marks questions meant
        /// for polls.
        /// </summary>
        internal static Question SaveQuestion(DataLayerDb dl, Mandator mandator, int userId, string name, out AnswerPartChoice right, bool pollOnly = false)
        {
            Question q = TestEngineTests.ChoiceQuestion(out right, out _);
            q.MandatorId = mandator.Id;
            q.PollOnly = pollOnly;
            q.Name = Text(name);
            // The number is asked for before the save. In a fresh mandator the first two saves
            // therefore get 1 and 2, as the read-back test asserts.
            q.NumberSuffix = dl.GetNextFreeQuestionNumber(mandator.Id);
            dl.SaveQuestion(q, new SerializeOptions(), userId);
            return q;
        }

        /// <summary>
        /// An exam item with one part whose pool draws the questions from a category holding them.
        /// </summary>
        internal static TasTest SaveExam(DataLayerDb dl, Mandator mandator, AppUser author, TasTest.TestMode mode, params Question[] questions)
        {
            // With categoryBelowRoot false, the category's pool is the block's base pool itself.
            return SaveExam(dl, mandator, author, mode, false, questions);
        }

        /// <summary>
        /// With categoryBelowRoot the block's pool is the root of a pool for the category, as the question tree gives it.
        /// </summary>
        internal static TasTest SaveExam(DataLayerDb dl, Mandator mandator, AppUser author, TasTest.TestMode mode, bool categoryBelowRoot, params Question[] questions)
        {
            // The category is saved before the test so that the pool's QuestionCategoryId names a
            // stored category. Every question is filed under it.
            QuestionCategory category = QuestionCategory.New();
            category.MandatorId = mandator.Id;
            category.Name = Text("Safety");
            foreach (Question q in questions)
                category.AddQuestion(q);
            dl.SaveQuestionCategory(category, new SerializeOptions(), author.UserId);

            // The item row is written first and its returned id becomes the test's id. Title and
            // tag are read back from it as "Safety exam" and "EXAM-1".
            Guid id = BOItems.SaveItem(author.UserId, mandator.Id, null, new Item { ItemTypeId = (int)ItemType.Test, Title = "Safety exam", Tag = "EXAM-1" }, null);
            TasTest test = TasTest.New(Guid.NewGuid());
            test.Id = id;
            test.MandatorId = mandator.Id;
            test.Mode = mode;
            // Fixed order, unlike the MixQuestions mode used by the random-pool test.
            test.MixQuestions = TasTest.MixQuestionsMode.OrderQuestions;
            // A threshold of 50 with the grades 0–49 "failed" and 50–100 "passed". One right
            // answer of two then scores 50 and passes.
            test.SummaryPassingThreshold = 50;
            // The detail tab reports this 1200 as 20, which is 1200 / 60. The part below has its
            // own limit of 600.
            test.TimeLimit = 1200;
            test.SaveStatisticalInformations = true;
            test.AddGrade(TestGrade.New(0, 49, Text("failed")));
            test.AddGrade(TestGrade.New(50, 100, Text("passed")));
            // Authorization values come from the author before the save; GetTestByUser later reads
            // the test as this author.
            Authorization.Authorization.SetInitialAuthorizationValues(test, author);
            TestPart part = TestPart.New();
            part.TimeLimit = 600;
            QuestionBlock block = QuestionBlock.New();
            QuestionPool pool = QuestionPool.New();
            pool.QuestionCategoryId = category.Id;
            foreach (Question q in questions)
                pool.AddQuestionId(q.Id, QuestionPool.AssignmentMode.Directly);
            block.BasePool = pool;
            // The category pool becomes the only child of a new, empty root pool. The export test
            // reaches it as BasePool.QuestionPools[0].
            if (categoryBelowRoot)
            {
                block.BasePool = QuestionPool.New();
                block.BasePool.AddChildPool(pool);
            }
            part.QuestionBlocks.Add(block);
            test.TestParts.Add(part);
            test.Save(SerializeOptions.Default, author);
            return test;
        }

        [Fact]
        public void TestWithPartsPoolsAndQuestionsIsSavedAndReadBack()
        {
            // Fresh mandator and author, so the question numbers and counts below start from
            // nothing.
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            TasTest saved = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second);

            // Numbers are handed out per mandator, starting at 1.
            Assert.Equal(new[] { 1, 2 }, new[] { first.NumberSuffix, second.NumberSuffix });
            Question read = dl.GetQuestion(second.Id, SerializeOptions.NoCache);
            Assert.Equal("First aid", read.Name.GetText(1031));
            // A question saved once is at version 1.
            Assert.Equal(1, read.Version);
            Assert.Equal(2, read.NumberSuffix);
            // ChoiceQuestion gives two answer specifications, and only the first is checked as
            // right.
            Assert.Equal(new[] { true, false }, ((QuestionPartChoice)read.QuestionElements[0]).AnswerSpecifications.Select(s => ((AnswerChoiceSpecification)s).Checked));

            // The cached copy is dropped so that the test read below is built from the stored
            // rows.
            dl.RemoveTestFromCache(saved.Id.Value);
            TasTest test = dl.GetTestByUser(saved.Id.Value, SerializeOptions.NoCache, author);
            Assert.Equal("Safety exam", test.Title);
            Assert.Equal("EXAM-1", test.Tag);
            Assert.Equal(saved.Version, test.Version);
            Assert.Equal(mandator.Id, test.MandatorId);
            Assert.Equal(1200, test.TimeLimit);
            Assert.Equal(50, test.SummaryPassingThreshold);
            Assert.Equal(new[] { "failed", "passed" }, test.Grades.Select(g => g.Name.GetText(1031)));
            TestPart part = Assert.Single(test.TestParts);
            Assert.Equal(600, part.TimeLimit);
            QuestionPool pool = Assert.Single(part.QuestionBlocks).BasePool;
            Assert.Equal(saved.TestParts[0].QuestionBlocks[0].BasePool.QuestionCategoryId, pool.QuestionCategoryId);
            // Sorted on both sides because only the set of ids matters, not their stored order.
            Assert.Equal(new[] { first.Id, second.Id }.OrderBy(i => i), pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly).OrderBy(i => i));
            Assert.Equal(2, test.GetQuestionCount());

            // A second save replaces the parts and makes the next version.
            test.TestParts[0].TimeLimit = 900;
            // Saving the test read back gives version saved.Version + 1, and its single part now
            // carries 900.
            test.Save(SerializeOptions.Default, author);
            TasTest again = dl.GetTestByUser(saved.Id.Value, SerializeOptions.NoCache, author);
            Assert.Equal(saved.Version + 1, again.Version);
            Assert.Equal(900, Assert.Single(again.TestParts).TimeLimit);
        }

        [Fact]
        public void QuestionSearchFiltersByTheCriteriaAndLeavesOutDeletedAndUnpermittedQuestions()
        {
            // Four questions in this mandator plus one in another. The search should see only what
            // this mandator still holds and the user may see.
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question exits = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question aid = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            Question blanket = SaveQuestion(dl, mandator, author.UserId, "Fire blanket", out _);
            Question gone = SaveQuestion(dl, mandator, author.UserId, "Fire alarm", out _);
            // Only "Fire blanket" is made hard and locked. The re-save stores both flags.
            blanket.Difficulty = Question.QuestionDifficulty.Hard;
            blanket.Locked = true;
            dl.SaveQuestion(blanket, new SerializeOptions(), author.UserId);
            // The deleted "Fire alarm" matches "Fire" but must not be found.
            dl.DeleteQuestion(gone.Id);
            // Same author, other mandator. "Fire drill" never shows up in any search below.
            SaveQuestion(dl, NewMandator(), author.UserId, "Fire drill", out _);

            // Run as a long operation: the result comes with the last report.
            Func<Action<QuestionsSearch>, Guid[]> search = criteria =>
            {
                // Each call builds a new search, lets the lambda set its criteria, runs it and
                // returns the ids found, sorted.
                var s = new QuestionsSearch(author, dl);
                criteria(s);
                System.Collections.Generic.List<Question> found = null;
                // The callback fires with progress. Only the call with finished set carries the
                // list of questions as its result.
                s.Run((sender, finished, percent, message, result) => { if (finished) found = (System.Collections.Generic.List<Question>)result; });
                return found.Select(q => q.Id).OrderBy(i => i).ToArray();
            };
            // "Fire" matches "Fire exits" and "Fire blanket" but not "First aid".
            Assert.Equal(new[] { exits.Id, blanket.Id }.OrderBy(i => i), search(s => s.QuestionName = "Fire"));
            // No criteria returns all three questions left in this mandator.
            Assert.Equal(new[] { exits.Id, aid.Id, blanket.Id }.OrderBy(i => i), search(s => { }));
            // Locked = 1 keeps only the locked one of the two "Fire" matches.
            Assert.Equal(new[] { blanket.Id }, search(s => { s.QuestionName = "Fire"; s.Locked = 1; }));
            Assert.Equal(new[] { blanket.Id }, search(s => s.Difficulty = (int)Question.QuestionDifficulty.Hard));
            // The number criterion is given as text.
            Assert.Equal(new[] { aid.Id }, search(s => s.QuestionNumber = aid.NumberSuffix.ToString()));
            // Every question here is a choice question, so asking for open questions finds none.
            Assert.Empty(search(s => s.QuestionType = (int)Question.QuestionType.Open));

            // A category holding aid and blanket. Combined with the name "Fire", only blanket is
            // in both.
            QuestionCategory category = QuestionCategory.New();
            category.MandatorId = mandator.Id;
            category.AddQuestion(aid);
            category.AddQuestion(blanket);
            dl.SaveQuestionCategory(category, new SerializeOptions(), author.UserId);
            Assert.Equal(new[] { blanket.Id }, search(s => { s.CategoryID1 = category.Id; s.QuestionName = "Fire"; }));

            // A user who is no administrator finds only the questions he is permitted on.
            var editor = AppUser.Get(NewUser(mandator, "editor"), false);
            // exits gets the first flag true, blanket gets it false. For the editor, only exits is
            // returned.
            dl.SavePermission(exits.Id, editor.UserId, true, false);
            dl.SavePermission(blanket.Id, editor.UserId, false, false);
            Assert.Equal(new[] { exits.Id }, search(s => { s.QuestionName = "Fire"; s.PermissionUser = editor; }));
        }

        [Fact]
        public void LoadBalancedCacheDropsWhatAnotherServerChangedAndAnnouncesItsOwnChanges()
        {
            var mandator = NewMandator();
            int author = NewUser(mandator, "author");
            Question question = SaveQuestion(new DataLayerDb(), mandator, author, "Fire exits", out _);
            // A new cache instance, separate from DataLayerCache.Instance, on which the entries
            // and invalidations below are checked.
            var cache = new DataLayerCacheNLBTimeStamp();
            // Puts the question into this cache. The Assert.Same that follows proves the lookup
            // returns that very instance.
            cache.UpdateQuestion(question, SerializeOptions.Default, true, false);
            // A short pause between storing the entry and looking it up. The asserts after each
            // pause depend on it.
            System.Threading.Thread.Sleep(20);
            Assert.Same(question, cache.GetQuestion(question.Id, -1, SerializeOptions.Default));

            // Another server changed the question and announced it.
            Sql("INSERT INTO tblDataLayerCacheInvalidObjects (ObjectId, ObjectType, NodeId) VALUES (@id, 1, 'server2')", new { id = question.Id.ToString() });
            System.Threading.Thread.Sleep(20);
            // After the other node's row, the cached question is no longer returned.
            Assert.Null(cache.GetQuestion(question.Id, -1, SerializeOptions.Default));

            // A change made here is dropped here and announced to the others, not to this server.
            Guid category = Guid.NewGuid();
            // Invalidating a category here writes one row with object type 0 and a node id other
            // than 'server2'.
            cache.InvalidateObject(category, DataLayerCache.ObjectType.Category);
            Assert.Equal(1, Scalar<int>("SELECT COUNT(*) FROM tblDataLayerCacheInvalidObjects WHERE ObjectId = @id AND ObjectType = 0 AND NodeId <> 'server2'",
                new { id = category.ToString() }));
            // A question cached again after the other node's row is served from the cache once
            // more.
            cache.UpdateQuestion(question, SerializeOptions.Default, true, false);
            System.Threading.Thread.Sleep(20);
            Assert.Same(question, cache.GetQuestion(question.Id, -1, SerializeOptions.Default));
        }

        [Fact]
        public void DetailTabOfATestShowsItsQuestionsThresholdAndTimeLimitAndOfAPollNeitherThresholdNorType()
        {
            // An exam with two questions first, then a poll with one, each loaded into its own
            // properties object.
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            Guid examId = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second).Id.Value;

            var props = new Veldabex.Web.UI.ViewModel.Tabs.DetailTestInfoTab.Properties();
            // Fills the tab's properties for the item, with null as the second argument and the
            // author as the reader.
            Veldabex.BizObjects.Tas.ViewModelManager.LoadDetailTestInfoProperties.Load(examId, null, props, author);
            Assert.Equal("EXAM-1", props.CodeKey.Value);
            Assert.Equal(2, props.QuestionCount.Value);
            // The exam uses a summary result calculation. Its threshold of 50 is shown as set in
            // SaveExam.
            Assert.True(props.SummaryResultCalculationMode.Value);
            Assert.Equal(50, props.SummaryThreshold.Value);
            Assert.Equal(20, props.TimeLimit.Value);
            Assert.Equal("Exam", props.TestType.Value);
            // No main subject group threshold is set, so that property has no value.
            Assert.False(props.MainSubjectGroupThreshold.HasValue);

            // A poll-only question for the poll below.
            Question asked = SaveQuestion(dl, mandator, author.UserId, "Was the alarm heard?", out _, true);
            Guid pollId = SaveExam(dl, mandator, author, TasTest.TestMode.Poll, asked).Id.Value;
            var poll = new Veldabex.Web.UI.ViewModel.Tabs.DetailTestInfoTab.Properties();
            Veldabex.BizObjects.Tas.ViewModelManager.LoadDetailTestInfoProperties.Load(pollId, null, poll, author);
            Assert.Equal(1, poll.QuestionCount.Value);
            // SaveExam also set a threshold of 50 on the poll, yet the tab shows neither threshold
            // nor test type for it.
            Assert.False(poll.TestType.HasValue);
            Assert.False(poll.SummaryThreshold.HasValue);
        }

        [Fact]
        public void QuestionSyncPackageIsImportedIntoTheMandatorsQuestionTree()
        {
            var mandator = NewMandator();
            int author = NewUser(mandator, "author");
            // The question is only built, never saved. It reaches the database only through the
            // imported package.
            Question question = TestEngineTests.ChoiceQuestion(out _, out _);
            question.Name = PlainMultilingualText.New("Fluchtwege", 1031);
            Guid seminarId = Guid.NewGuid();
            // The package file holds the question and a seminar. "BS-1" and "Brandschutz" below
            // come from that package.
            string path = TasImportDatabaseTests.WriteFile(TasImportDatabaseTests.Package(2, question, seminarId), true);
            try
            {
                var import = new QuestionsImport(mandator.Id, author, "author", 1031, "import", false);
                // Reading the file yields a result. Only ApplyImportedToDatalayer writes into the
                // data layer.
                Assert.NotNull(import.ImportFromFile(path));
                Assert.True(import.ApplyImportedToDatalayer(new DataLayerDb(), null));
            }
            finally
            {
                // The temporary package file is deleted even when the import fails.
                System.IO.File.Delete(path);
            }

            var dl = new DataLayerDb();
            // The imported questions are filed under the mandator's special question tree
            // category.
            QuestionCategory tree = dl.GetSpecialQuestionCategory(mandator.Id, QuestionCategory.QuestionCategorySpecialPurpose.QuestionTree, author);
            // The tree gains exactly one child, and it is a seminar category.
            var seminar = (QuestionCategorySeminar)Assert.Single(tree.Children);
            Assert.Equal("BS-1", seminar.CatalogName);
            Assert.Equal("Brandschutz", seminar.Name.GetText(1031));
            Question imported = dl.GetQuestion(Assert.Single(seminar.QuestionIds), SerializeOptions.NoCache);
            Assert.Equal("Fluchtwege", imported.Name.GetText(1031));
            Assert.Equal(mandator.Id, imported.MandatorId);
            // The import keeps the package question's creation id, so looking it up finds the
            // imported row.
            Assert.Equal(imported.Id, dl.GetQuestionIdByCreationId(mandator.Id, question.CreationId));
        }

        [Fact]
        public void TestExportedToXmlIsImportedIntoAnotherMandatorWithItsQuestionsThere()
        {
            // categoryBelowRoot puts the category pool one level below the base pool. That is the
            // shape the import is checked against.
            var source = NewMandator();
            var author = AppUser.Get(NewUser(source, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, source, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, source, author.UserId, "First aid", out _);
            TasTest exam = SaveExam(dl, source, author, TasTest.TestMode.Exam, true, first, second);
            var xml = new System.IO.MemoryStream();
            // Exports the one test, given by its id as text, into a memory stream as XML.
            new TestImportExport(source.Id, author).Export(xml, new[] { exam.Id.Value.ToString() });

            // The other mandator holds the same questions and category (by their creation ids).
            var target = NewMandator();
            var importer = AppUser.Get(NewUser(target, "importer"), false);
            // The category pool is the root's first child, as SaveExam builds it with
            // categoryBelowRoot.
            Guid categoryId = exam.TestParts[0].QuestionBlocks[0].BasePool.QuestionPools[0].QuestionCategoryId;
            // The target's category is made with the source category's creation id, so the import
            // can match it in the target mandator.
            QuestionCategory category = QuestionCategory.New(dl.GetQuestionCategory(categoryId).CreationId);
            category.MandatorId = target.Id;
            category.Name = Text("Safety");
            var copies = new[] { first, second }.Select(q =>
            {
                // A clone of each stored question gets a new id and the target mandator, so it is
                // saved as a separate row there.
                Question copy = (Question)dl.GetQuestion(q.Id, SerializeOptions.NoCache).Clone();
                copy.Id = Guid.NewGuid();
                copy.MandatorId = target.Id;
                dl.SaveQuestion(copy, new SerializeOptions(), importer.UserId);
                category.AddQuestion(copy);
                return copy.Id;
            }).ToArray();
            dl.SaveQuestionCategory(category, new SerializeOptions(), importer.UserId);

            // A new stream over the exported bytes, read from the start.
            Assert.True(new TestImportExport(target.Id, importer).Import(new System.IO.MemoryStream(xml.ToArray())));
            Guid? importedId = dl.GetTestIdByCreationId(target.Id, exam.CreationId);
            // The imported test is a new row in the target, found by the source test's creation
            // id.
            Assert.NotEqual(exam.Id, importedId);
            TasTest imported = dl.GetTestByUser(importedId.Value, SerializeOptions.NoCache, importer);
            Assert.Equal(target.Id, imported.MandatorId);
            Assert.Equal(new[] { "failed", "passed" }, imported.Grades.Select(g => g.Name.GetText(1031)));
            QuestionPool pool = Assert.Single(Assert.Single(Assert.Single(imported.TestParts).QuestionBlocks).BasePool.QuestionPools);
            // The imported pool points at the target's category and at the copies, not at the
            // source's.
            Assert.Equal(category.Id, pool.QuestionCategoryId);
            Assert.Equal(copies.OrderBy(i => i), pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly).OrderBy(i => i));

            // Imported again, the test is updated in place.
            Assert.True(new TestImportExport(target.Id, importer).Import(new System.IO.MemoryStream(xml.ToArray())));
            // A second import of the same XML finds the test by creation id and keeps its id.
            Assert.Equal(importedId, dl.GetTestIdByCreationId(target.Id, exam.CreationId));
        }

        /// <summary>The answer part of the question's choice that is right (or wrong).</summary>
        internal static Guid AnswerPart(Question question, bool right)
        {
            // Only the first element is read, as a choice part. First throws if no specification
            // has the requested Checked value.
            var part = (QuestionPartChoice)question.QuestionElements[0];
            return ((AnswerChoice)part.AnswerSpecifications.Cast<AnswerChoiceSpecification>().First(s => s.Checked == right).Answer).AnswerPartId;
        }

        /// <summary>
        /// Records an answer by adding an AnswerChoice for the right or wrong answer part to the
        /// first element's answers.
        /// </summary>
        private static void Choose(TestSessionQuestion question, bool right)
        {
            ((QuestionPartChoice)question.Question.QuestionElements[0]).Answers.Add(AnswerChoice.New(AnswerPart(question.Question, right)));
        }

        /// <summary>
        /// A learner's run through the test: a session made and started, each question answered (right or wrong)
        /// and saved, and the test finished.
        /// </summary>
        private static Guid Run(int learner, Guid testId, params bool[] answers)
        {
            // A new data layer and context for the learner and test. The context starts in the
            // preparing state, and the cast on the next line relies on that.
            var context = new TestSessionContext(new DataLayerDb(), learner, testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            ((TestSessionStatePreparing)context.State).StartTest();
            // One answer per entry in answers, in question order. Each answer is saved before
            // moving on to the next question.
            foreach (bool right in answers)
            {
                TestSessionQuestion question = context.TestSession.CurrentPart.CurrentQuestion;
                Choose(question, right);
                context.SaveCurrentTestSession(question, true);
                ((TestSessionStateQuestions)context.State).MoveToNextQuestion();
            }
            ((TestSessionStateExecuting)context.State).FinishTest(false, false);
            // Once finished, the context is in the Finished state. The session id is returned for
            // later lookups.
            Assert.Equal(TestSessionState.EState.Finished, context.State.StateType);
            return context.TestSession.Id;
        }

        [Fact]
        public void FeedbackEvaluationOfAFinishedPollGathersEachQuestionsAnswersOfAllParticipants()
        {
            // Two participants answer the same poll of two poll-only questions.
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Were the exits marked?", out _, true);
            Question second = SaveQuestion(dl, mandator, author.UserId, "Was the alarm heard?", out _, true);
            Guid pollId = SaveExam(dl, mandator, author, TasTest.TestMode.Poll, first, second).Id.Value;
            // ada answers the first question right and the second wrong.
            Run(NewUser(mandator, "ada"), pollId, true, false);
            // bob answers both right. On the second question the two participants therefore chose
            // different answers.
            Run(NewUser(mandator, "bob"), pollId, true, true);

            // The author reads all sessions of the poll.
            var sessions = dl.GetTestSessionsByUser(author.UserId, null, pollId, null, null, true);
            // Two sessions from two learners give two distinct users.
            Assert.Equal(2, Veldabex.BizObjects.Tas.Export.FeedbackEvaluation.DistinctUserCount(sessions));
            TasTest poll = dl.GetTestByUser(pollId, SerializeOptions.NoCache, author);
            var results = new Veldabex.BizObjects.Tas.Export.FeedbackEvaluation(author).RenderTestAgregated(poll, sessions, dl, false);

            // One result per question, in the order of the poll. Each result's list holds copies
            // of that one question only.
            Assert.Equal(new[] { first.Id, second.Id }, results.Select(r => r.QuestionList.Select(q => q.Id).Distinct().Single()));
            // Each participant's copy carries the choice made: both chose the same answer to the first question.
            Func<Question, Guid> chosen = q => ((QuestionPartChoice)q.QuestionElements[0]).Answers.Cast<AnswerChoice>().Single().AnswerPartId;
            // Both participants chose the right answer to the first question.
            Assert.Equal(new[] { AnswerPart(first, true), AnswerPart(first, true) }, results[0].QuestionList.Select(chosen));
            // One right and one wrong answer on the second. They are sorted because the order of
            // participants is not fixed.
            Assert.Equal(new[] { AnswerPart(second, true), AnswerPart(second, false) }.OrderBy(i => i), results[1].QuestionList.Select(chosen).OrderBy(i => i));
        }

        [Fact]
        public void SessionIsCreatedAnsweredResumedAndFinishedWithItsResult()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            int learner = NewUser(mandator, "learner");
            var dl = new DataLayerDb();
            Question first = SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _);
            Question second = SaveQuestion(dl, mandator, author.UserId, "First aid", out _);
            Guid testId = SaveExam(dl, mandator, author, TasTest.TestMode.Exam, first, second).Id.Value;

            var context = new TestSessionContext(dl, learner, testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            // StartTest returns true and moves the context from preparing to executing.
            Assert.True(((TestSessionStatePreparing)context.State).StartTest());
            Assert.Equal(TestSessionState.EState.Executing, context.State.StateType);
            Guid sessionId = context.TestSession.Id;
            TestSessionQuestion asked = context.TestSession.CurrentPart.CurrentQuestion;
            Choose(asked, true);
            // Here the context moves on before the first question is saved, whereas Run saves
            // first and then moves.
            Assert.True(((TestSessionStateQuestions)context.State).MoveToNextQuestion());
            context.SaveCurrentTestSession(asked, true);

            // The learner comes back on another server: the open session is found and taken up where it was left.
            DataLayerCache.Instance.RemoveTestSession(sessionId);
            // A context for the same learner and test finds the open session instead of making a
            // new one.
            var resumed = new TestSessionContext(new DataLayerDb(), learner, testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            TestSession session = resumed.TestSession;
            Assert.Equal(sessionId, session.Id);
            Assert.Equal(TestSession.TestSessionState.Active, session.State);
            TestSessionQuestion answered = session.CurrentPart.SessionQuestions.Single(q => q.Id == asked.Id);
            Assert.Equal(TestSessionQuestion.QuestionState.Answered, answered.State);
            // The saved answer was the right one, so the question counts as correctly answered.
            Assert.True(answered.IsCorrectlyAnswered);
            Assert.Equal(1, answered.Question.GetAnswerCount());
            // Prepared as a long-running operation, the open session is taken up and named too.
            var preparer = new TestSessionPreparer(testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, learner, true, null);
            preparer.Run(null);
            Assert.Equal(sessionId, preparer.TestSessionId);

            // Opened by session id alone, the context goes straight to executing.
            resumed = new TestSessionContext(new DataLayerDb(), sessionId);
            Assert.Equal(TestSessionState.EState.Executing, resumed.State.StateType);
            // The move lands on the second question, which is answered wrong.
            Assert.True(((TestSessionStateQuestions)resumed.State).MoveToNextQuestion());
            TestSessionQuestion last = resumed.TestSession.CurrentPart.CurrentQuestion;
            Choose(last, false);
            resumed.SaveCurrentTestSession(last, true);
            ((TestSessionStateExecuting)resumed.State).FinishTest(false, false);
            Assert.Equal(TestSessionState.EState.Finished, resumed.State.StateType);

            // Dropped again so that the finished session is read back from the database.
            DataLayerCache.Instance.RemoveTestSession(sessionId);
            TestSession finished = dl.GetTestSession(sessionId, SerializeOptions.Default);
            Assert.Equal(TestSession.TestSessionState.Finished, finished.State);
            Assert.NotNull(finished.EndDate);
            // Evaluate comes before the percentage. One right of two gives 50, which meets the
            // threshold of 50, so the session passes.
            finished.Evaluate();
            Assert.Equal(50m, finished.GetScoringPercentage());
            Assert.True(finished.Passed());
            // The statistics are written before the per-session row and the question statistics
            // are read.
            dl.SaveTestSessionStatistics(finished);

            // Exactly one session row for this learner and test, with passed 1 and a question
            // percentage of 50.
            var row = dl.GetTestSessionsByUser(author.UserId, learner, testId, true).Rows.Cast<System.Data.DataRow>().Single();
            Assert.Equal(sessionId, (Guid)row["id"]);
            Assert.Equal(1, Convert.ToInt32(row["passed"]));
            Assert.Equal(50m, Convert.ToDecimal(row["pctQuestions"]));
            Assert.Equal(1, dl.GetTestExecutionCount(testId, learner));
            dl.GetQuestionStatistics(asked.Id, out int correct, out int wrong);
            // The first question was answered right once and wrong never.
            Assert.Equal(new[] { 1, 0 }, new[] { correct, wrong });
            // After finishing, no unfinished session is left for the learner and test.
            Assert.Null(new DataLayerDb().GetNotFinishedTestSessionsByUser(learner, testId, Guid.Empty, true).Rows.Cast<System.Data.DataRow>().FirstOrDefault());
        }

        /// <summary>
        /// A pool of the category (saved with the questions filed under it) that draws at most max of them at random.
        /// </summary>
        private static QuestionPool RandomPool(DataLayerDb dl, Mandator mandator, int author, QuestionCategory category, string name, int max, params Question[] questions)
        {
            // The category gets the mandator and name. Its questions are filed under it and added
            // to the pool as random assignments.
            category.MandatorId = mandator.Id;
            category.Name = Text(name);
            QuestionPool pool = QuestionPool.New();
            pool.QuestionCategoryId = category.Id;
            pool.Assigned = true;
            // UserMax caps how many of the pool's questions are drawn; the random-pool test relies
            // on this.
            pool.UserMax = max;
            foreach (Question q in questions)
            {
                category.AddQuestion(q);
                pool.AddQuestionId(q.Id, QuestionPool.AssignmentMode.Randomly);
            }
            // Only the category is saved here. The returned pool is stored later as part of the
            // test.
            dl.SaveQuestionCategory(category, new SerializeOptions(), author);
            return pool;
        }

        /// <summary>A test item of one part with a block for each pool, saved and dropped from the cache.</summary>
        private static Guid SaveTest(Mandator mandator, AppUser author, TasTest.MixQuestionsMode mix, params QuestionPool[] pools)
        {
            TasTest test = TasTest.New(Guid.NewGuid());
            test.Id = BOItems.SaveItem(author.UserId, mandator.Id, null, new Item { ItemTypeId = (int)ItemType.Test, Title = "Fire safety", Tag = "EXAM-2" }, null);
            test.MandatorId = mandator.Id;
            test.MixQuestions = mix;
            Authorization.Authorization.SetInitialAuthorizationValues(test, author);
            TestPart part = TestPart.New();
            foreach (QuestionPool pool in pools)
            {
                QuestionBlock block = QuestionBlock.New();
                block.BasePool = pool;
                part.QuestionBlocks.Add(block);
            }
            test.TestParts.Add(part);
            test.Save(SerializeOptions.Default, author);
            // Dropping the cached test makes the next session build from the stored test.
            new DataLayerDb().RemoveTestFromCache(test.Id.Value);
            return test.Id.Value;
        }

        [Fact]
        public void SavedTestWithRandomPoolsDrawsItsQuestionsAgainWhenReadBack()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            // Two fire questions and two first-aid questions.
            Question[] fire = { SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _), SaveQuestion(dl, mandator, author.UserId, "Fire alarm", out _) };
            Question[] aid = { SaveQuestion(dl, mandator, author.UserId, "Bandage", out _), SaveQuestion(dl, mandator, author.UserId, "Recovery position", out _) };
            // The block's pool gives 3 questions, its child pool at most 1 of them.
            QuestionPool top = RandomPool(dl, mandator, author.UserId, QuestionCategory.New(), "Fire", 3, fire);
            top.AddChildPool(RandomPool(dl, mandator, author.UserId, QuestionCategory.New(), "First aid", 1, aid));
            Guid testId = SaveTest(mandator, author, TasTest.MixQuestionsMode.MixQuestions, top);

            var context = new TestSessionContext(new DataLayerDb(), NewUser(mandator, "learner"), testId, Guid.Empty, Guid.Empty, Guid.Empty, Guid.Empty, false, true);
            Assert.True(((TestSessionStatePreparing)context.State).StartTest());
            // The ids of the questions drawn into the session's current part.
            Guid[] asked = context.TestSession.CurrentPart.SessionQuestions.Select(q => q.Id).ToArray();
            // Three questions in all: both fire questions plus one of the two first-aid questions.
            Assert.Equal(3, asked.Length);
            Assert.Equal(fire.Select(q => q.Id).OrderBy(i => i), asked.Intersect(fire.Select(q => q.Id)).OrderBy(i => i));
            // Exactly one first-aid question was drawn, as the child pool's max of 1 allows.
            Assert.Single(asked.Intersect(aid.Select(q => q.Id)));
        }

        [Fact]
        public void BookletOfATestWithTwoTopicsCarriesTheirHeadings()
        {
            var mandator = NewMandator();
            var author = AppUser.Get(NewUser(mandator, "author"), false);
            var dl = new DataLayerDb();
            // Two topic categories, each with one question and a pool drawing at most one. Each
            // pool becomes its own block.
            QuestionPool fire = RandomPool(dl, mandator, author.UserId, QuestionCategoryTopic.New(Guid.NewGuid()), "Fire", 1, SaveQuestion(dl, mandator, author.UserId, "Fire exits", out _));
            QuestionPool aid = RandomPool(dl, mandator, author.UserId, QuestionCategoryTopic.New(Guid.NewGuid()), "First aid", 1, SaveQuestion(dl, mandator, author.UserId, "Bandage", out _));
            Guid testId = SaveTest(mandator, author, TasTest.MixQuestionsMode.OrderQuestions, fire, aid);

            // Renders the test as a printable booklet for the author, with the id given as text
            // and language 1031.
            var rendering = new Veldabex.BizObjects.Tas.PrintTestRendering(dl) { AppUser = author, Id = testId.ToString(), LanguageId = 1031 };
            string html = null;
            // The callback keeps the HTML string that arrives with the finished report.
            rendering.Run((sender, finished, percent, message, result) => { if (finished) html = (string)result; });

            // (?s) lets the dot match line breaks. The regex requires both topic headings, with
            // "Fire" before "First aid" as the blocks are ordered.
            Assert.Matches("(?s)<h4 class=\"ExerciseBookletQuestionTopic\">Fire</h4>.*<h4 class=\"ExerciseBookletQuestionTopic\">First aid</h4>", html);
        }
    }
}
