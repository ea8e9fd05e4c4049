/*
 * Renders a test session's results page and prints whole tests, then checks the produced HTML.
 * PrintDataLayer keeps one test, its sessions, questions and topics in memory, so
 * TestResultsRendering and PrintTestRendering can resolve every id from it. The helpers build a
 * test, register its topics and questions in that layer, create and evaluate a session where one
 * is needed, and render by id. Resources supplies a few UI strings; keys that are not in it come
 * out as their raw key text, which several assertions rely on. Each test then matches fixed HTML
 * fragments and page counts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The test engine's printed documents and its results page.
    /// </summary>
    public class TasPrintTests
    {
        /// <summary>
        /// A data layer that keeps the test, its sessions, questions and categories in memory.
        /// </summary>
        internal class PrintDataLayer : DataLayer
        {
            /// <summary>
            /// Questions keyed by id. GetQuestion returns null for an unknown id, and SaveQuestion
            /// overwrites any entry under the same id.
            /// </summary>
            public readonly Dictionary<Guid, Question> Questions = new Dictionary<Guid, Question>();
            public readonly Dictionary<Guid, QuestionCategory> Categories = new Dictionary<Guid, QuestionCategory>();
            /// <summary>
            /// Maps a question id to the topic it belongs to, which GetQuestionParentCategory
            /// returns. PrintedTest and TestOf fill it together with Questions.
            /// </summary>
            public readonly Dictionary<Guid, QuestionCategory> Parents = new Dictionary<Guid, QuestionCategory>();
            /// <summary>
            /// SaveTestSession appends without replacing, so saving the same session twice leaves
            /// two entries, and GetTestSession returns the first one whose id matches.
            /// </summary>
            public readonly List<TestSession> Sessions = new List<TestSession>();
            /// <summary>
            /// The single test of the layer. Every GetTest overload resolves to it, or to null when
            /// the id asked for differs; SaveTest replaces it and DeleteTest clears it.
            /// </summary>
            public Test Test;

            public override Question GetQuestion(Guid questionId, SerializeOptions options) => Questions.TryGetValue(questionId, out var q) ? q : null;
            public override void SaveQuestion(Question q, SerializeOptions options, int? currentUserId) => Questions[q.Id] = q;
            public override void DeleteQuestion(Guid question_id) => Questions.Remove(question_id);
            /// <summary>
            /// The members from here on that touch locks, statistics, learner lists, special
            /// categories and permissions keep nothing: they return empty collections, zero counts,
            /// Guid.Empty, null or false.
            /// </summary>
            public override List<Guid> GetLockedQuestionIds(Guid mandator_id) => new List<Guid>();
            public override void GetQuestionStatistics(Guid questionId, out int correctAnswers, out int wrongAnswers) { correctAnswers = 0; wrongAnswers = 0; }
            public override QuestionCategory GetQuestionParentCategory(Guid question_id) => Parents.TryGetValue(question_id, out var c) ? c : null;
            public override Test GetTest(Guid test_id, SerializeOptions options) => Test != null && Test.Id == test_id ? Test : null;
            public override Test GetTest(TestSession testSession, SerializeOptions options) => GetTest(testSession.TestId, options);
            public override Test GetTestForPlayer(int user_id, Guid test_id, SerializeOptions options) => GetTest(test_id, options);
            public override Test GetTestByUser(Guid test_id, int version, SerializeOptions options, AppUser currentUser) => GetTest(test_id, options);
            public override void SaveTest(Test t, SerializeOptions options, int? currentUserId) => Test = t;
            public override void DeleteTest(Guid test_id, int currentUserId) => Test = null;
            public override DataTableTests GetTestsByLearner(int user_id) => null;
            public override DataTableTests GetTestsByLearner(int user_id, bool ignoreMaximumTestExecutions) => null;
            public override TestSession GetTestSession(Guid testsession_id, SerializeOptions options) => Sessions.Find(s => s.Id == testsession_id);
            /// <summary>
            /// Appends without replacing; see Sessions.
            /// </summary>
            public override void SaveTestSession(TestSession ts, SerializeOptions options) => Sessions.Add(ts);
            public override void DeleteTasTestSessionPhysical(Guid testsession_id) => Sessions.RemoveAll(s => s.Id == testsession_id);
            public override TestSessionQuestion GetTestSessionQuestion(Guid testsession_id, Guid question_id, SerializeOptions options) => null;
            public override DataTable GetStatsTestSessions(Guid? testSession_id) => new DataTable();
            public override Dictionary<Guid, List<string>> GetLearningRecommendations(Guid testSession_id, int? user_id) => new Dictionary<Guid, List<string>>();
            public override QuestionCategory GetQuestionCategory(Guid categoryId, SerializeOptions options) => GetSingleQuestionCategory(categoryId);
            public override QuestionCategory GetSingleQuestionCategory(Guid categoryId) => Categories.TryGetValue(categoryId, out var c) ? c : null;
            public override void SaveQuestionCategory(QuestionCategory c, SerializeOptions options, int? userId) => Categories[c.Id] = c;
            public override void DeleteTasQuestionCategoryPhysical(Guid category_id, int currentUserId) => Categories.Remove(category_id);
            public override Guid GetSpecialQuestionCategoryId(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId) => Guid.Empty;
            public override QuestionCategory GetSpecialQuestionCategory(Guid mandator_id, QuestionCategory.QuestionCategorySpecialPurpose specialPurpose, int userId) => null;
            public override List<PermissionInfo> GetPermissions(Guid objectId) => new List<PermissionInfo>();
            public override PermissionInfo GetPermission(Guid objectId, int userId) => null;
            public override void SavePermission(Guid objectId, int userId, bool permitted, bool permittedAtChildren) { }
            public override bool DeleteTasPermissionPhysical(Guid objectId, int userId) => false;

            /// <summary>
            /// Creates a topic with a new id, names it in language 1031 and registers it in
            /// Categories, so a rendering that looks the topic up by id finds its name.
            /// </summary>
            public QuestionCategoryTopic Topic(string name)
            {
                QuestionCategoryTopic topic = QuestionCategoryTopic.New(Guid.NewGuid());
                topic.Name.AddText(name, 1031);
                Categories[topic.Id] = topic;
                return topic;
            }
        }

        /// <summary>
        /// UI strings looked up by key. A key missing here is rendered as the key itself, as the
        /// assertions on "AdminTool.Test.Sum", "PrintExerciseBooklet.Solution" and
        /// "Learner.Test.ResultsFinalMessage" show. The assertions expect the questions entry to
        /// come out as, for example, "2 questions".
        /// </summary>
        private static readonly Dictionary<string, string> Resources = new Dictionary<string, string>
        {
            { "TasWebPlayer.ResultOf", "of" },
            { "TasWebPlayer.Passed", "passed" },
            { "TasWebPlayer.NotPassed", "not passed" },
            { "TestResultsRendering.TestWasPassed", "The test was" },
            { "AdminTool.Test.Grade", "Grade" },
            { "PrintAnswerPattern.Questions", "{0}{1} questions" }
        };

        /// <summary>
        /// Builds a choice question and records either its right part r or its wrong part w as the
        /// given answer. It tags the question with a topic and an optional subject group and marks
        /// it Answered, which is what the results tests count as right or wrong.
        /// </summary>
        private static TestSessionQuestion Answered(bool right, Guid topicId, Guid subjectGroupId = default(Guid))
        {
            Question q = TestEngineTests.ChoiceQuestion(out AnswerPartChoice r, out AnswerPartChoice w);
            // Putting the id into the name makes the name of each question distinct.
            q.Name.AddText("Question " + q.Id, 1031);
            ((QuestionPart)q.QuestionElements[0]).Answers.Add(AnswerChoice.New(right ? r.Id : w.Id));
            // The question is wrapped only after its answer has been added.
            TestSessionQuestion tsq = TestSessionQuestion.New(q);
            tsq.TopicId = topicId;
            tsq.SubjectGroupId = subjectGroupId;
            tsq.State = TestSessionQuestion.QuestionState.Answered;
            return tsq;
        }

        /// <summary>
        /// A finished exam of the data layer's test: the given questions in one part, evaluated.
        /// </summary>
        private static TestSession Finished(PrintDataLayer dl, params TestSessionQuestion[] questions)
        {
            // The session is created from the layer's test. The answered questions go into a
            // single part, and Evaluate runs before the state is set to Finished.
            TestSession session = TestSession.New(dl.Test, dl, false);
            TestSessionPart part = TestSessionPart.New();
            part.SessionQuestions.AddRange(questions);
            session.Parts.Add(part);
            session.Evaluate();
            session.State = TestSession.TestSessionState.Finished;
            // A fixed end date keeps the rendered output the same on every run.
            session.EndDate = new DateTime(2026, 12, 1);
            // The session is added to the layer because Results looks it up by id through the
            // layer.
            dl.Sessions.Add(session);
            return session;
        }

        /// <summary>
        /// An exam with visible results, judged against the given overall threshold and calculated
        /// in the given mode.
        /// </summary>
        private static PrintDataLayer Exam(int passingThreshold, Test.TestResultCalulcationMode calculation)
        {
            var dl = new PrintDataLayer { Test = Test.New(Guid.NewGuid()) };
            dl.Test.Title = dl.Test.TitleForLearners = "Fire safety";
            dl.Test.Mode = Test.TestMode.Exam;
            dl.Test.ShowResults = true;
            dl.Test.SummaryPassingThreshold = passingThreshold;
            dl.Test.ResultCalculationMode = calculation;
            return dl;
        }

        /// <summary>
        /// Renders the session by its id string in language 1031; when no options are given,
        /// default PrintOptions are used. The regex removes whitespace that stands only between two
        /// tags, so the assertions can match tag sequences whatever the indentation, while spacing
        /// inside text such as "was  passed" stays as it is.
        /// </summary>
        private static string Results(PrintDataLayer dl, TestSession session, PrintOptions options = null)
        {
            var rendering = new TestResultsRendering(dl) { AppUser = TestData.User(TestData.Mandator(resources: Resources)) };
            var html = new StringWriter();
            rendering.RenderObjectToWriter(session.Id.ToString(), 1031, options ?? new PrintOptions(), html, null);
            return Regex.Replace(html.ToString(), @">\s+<", "><");
        }

        [Fact]
        public void ResultsPageScoresEachTopicAndTheTotalInPercent()
        {
            // Fire: 2 of 2 = 100 %. First aid: 1 of 2 = 50 %. Total: 3 of 4 = 75 %, which reaches
            // the threshold of 70, so the test is passed.
            PrintDataLayer dl = Exam(70, Test.TestResultCalulcationMode.ByTopic);
            QuestionCategoryTopic fire = dl.Topic("Fire"), aid = dl.Topic("First aid");
            TestSession session = Finished(dl, Answered(true, fire.Id), Answered(true, fire.Id), Answered(true, aid.Id), Answered(false, aid.Id));

            string html = Results(dl, session, new PrintOptions { NavigationLanguageId = 1031 });

            Assert.Contains("<TD class=\"ResultTopicColumn\" nowrap=\"true\">Fire</TD><TD class=\"ResultColumn\">2 of 2</TD><TD class=\"ResultColumn\">100 % </TD>", html);
            Assert.Contains("<TD class=\"ResultTopicColumn\" nowrap=\"true\">First aid</TD><TD class=\"ResultColumn\">1 of 2</TD><TD class=\"ResultColumn\">50 % </TD>", html);
            Assert.Contains("<TD class=\"TestResultHeader\">3 of 4</TD><TD class=\"TestResultHeader\">75 %</TD>", html);
            // The double space between "The test was" and "passed" is part of the expected output.
            Assert.Contains(">The test was  passed.</P>", html);
            // The name of the user made by TestData.User appears in the page.
            Assert.Contains(">Ada Lovelace</TD>", html);
        }

        [Theory]
        [InlineData(60, "67 %", "passed")]
        [InlineData(70, "67 %", "not passed")]
        public void ResultsPageRoundsThePercentageAndJudgesThePassAgainstTheThreshold(int threshold, string percentage, string judgement)
        {
            // Two of three right gives 66.7 %, shown rounded as 67 %. That reaches a threshold of
            // 60 but not one of 70, so the judgement flips between the two cases.
            PrintDataLayer dl = Exam(threshold, Test.TestResultCalulcationMode.ByTopic);
            Guid topic = dl.Topic("Fire").Id;
            TestSession session = Finished(dl, Answered(true, topic), Answered(true, topic), Answered(false, topic));

            string html = Results(dl, session);

            Assert.Contains(">2 of 3</TD><TD class=\"TestResultHeader\">" + percentage + "</TD>", html);
            Assert.Contains(">The test was  " + judgement + ".</P>", html);
        }

        [Theory]
        [InlineData(null, "passed")]
        [InlineData(60, "not passed")]
        public void ResultsPageSumsEachSubjectGroupAndHoldsItsThreshold(int? otherGroupsThreshold, string judgement)
        {
            // Topics are reused here as subject group ids. The main group holds both Fire
            // questions, 2 of 2 = 100 %, and meets its threshold of 100. The other group holds
            // First aid, 1 of 2 = 50 %. With no threshold for other groups the test is passed on
            // the 75 % total against 70; with a threshold of 60, the 50 % misses it and the test
            // is not passed.
            PrintDataLayer dl = Exam(70, Test.TestResultCalulcationMode.BySubjectGroup);
            dl.Test.MainSubjectGroupThreshold = 100;
            dl.Test.OtherSubjectGroupsThreshold = otherGroupsThreshold;
            QuestionCategoryTopic main = dl.Topic("Main group"), other = dl.Topic("Other group"), fire = dl.Topic("Fire"), aid = dl.Topic("First aid");
            TestSession session = Finished(dl, Answered(true, fire.Id, main.Id), Answered(true, fire.Id, main.Id),
                Answered(true, aid.Id, other.Id), Answered(false, aid.Id, other.Id));

            string html = Results(dl, session, new PrintOptions { NavigationLanguageId = 1031 });

            Assert.Contains(">First aid</TD><TD class=\"ResultColumn\">1 of 2</TD><TD class=\"ResultColumn\">50 % </TD>", html);
            // The ".*" requires the main group's sum row to appear before the other group's sum
            // row.
            Assert.Matches("AdminTool.Test.Sum:</TD><TD class=\"ResultColumn\">2 of 2</TD><TD class=\"ResultColumn\">100 %</TD>.*"
                + "AdminTool.Test.Sum:</TD><TD class=\"ResultColumn\">1 of 2</TD><TD class=\"ResultColumn\">50 %</TD>", html);
            Assert.Contains(">3 of 4</TD><TD class=\"TestResultHeader\">75 %</TD>", html);
            Assert.Contains(">The test was  " + judgement + ".</P>", html);
        }

        [Fact]
        public void ResultsPageShowsTheGradeOfASessionReadBackFromItsXml()
        {
            // One of two right is 50 %, which falls into the 50–100 band, so the grade asserted is
            // "Good".
            PrintDataLayer dl = Exam(50, Test.TestResultCalulcationMode.ByTopic);
            dl.Test.UseGrading = true;
            dl.Test.AddGrade(TestGrade.New(0, 49, PlainMultilingualText.New("Poor", 1031)));
            dl.Test.AddGrade(TestGrade.New(50, 100, PlainMultilingualText.New("Good", 1031)));
            Guid topic = dl.Topic("Fire").Id;
            TestSession session = Finished(dl, Answered(true, topic), Answered(false, topic));
            // Set before ToXml is called, so that the written XML carries the session's questions.
            session.SerializeXMLWithTestSessionQuestions = true;
            var xml = new StringWriter();
            using (var writer = new System.Xml.XmlTextWriter(xml))
                session.ToXml(writer, SerializeOptions.Default);
            // The read-back session replaces the original at index 0 and is evaluated again, so
            // the grade shown comes from the restored session and not from the one built in
            // memory.
            dl.Sessions[0] = TestSession.NewFromXml(new System.Xml.XmlTextReader(new StringReader(xml.ToString())), SerializeOptions.Default);
            dl.Sessions[0].Evaluate();

            string html = Results(dl, dl.Sessions[0], new PrintOptions { NavigationLanguageId = 1031 });

            Assert.Contains(">Grade: Good</P>", html);
        }

        [Theory]
        [InlineData(TestSession.TestSessionState.Finished, true)]
        [InlineData(TestSession.TestSessionState.Active, false)]
        public void ResultsPageHidesTheResultsOfAnUnfinishedSessionAndFromTheLearnerWhereTheTestSaysSo(TestSession.TestSessionState state, bool hidden)
        {
            // The two cases: a Finished session with ShowResults off, and an Active session with
            // ShowResults on. The first renders a content div holding line breaks, a table and the
            // final-message key; the second renders an empty, self-closing content div.
            PrintDataLayer dl = Exam(50, Test.TestResultCalulcationMode.ByTopic);
            dl.Test.ShowResults = !hidden;
            TestSession session = Finished(dl, Answered(true, dl.Topic("Fire").Id));
            session.State = state;

            // Renders as seen by a learner.
            string html = Results(dl, session, new PrintOptions { RenderForLearnerView = true });

            Assert.StartsWith("<DIV class=\"TestResultContent\"" + (hidden ? "><BR /><BR /><BR /><BR /><TABLE " : " />"), html);
            Assert.Equal(hidden, html.Contains("Learner.Test.ResultsFinalMessage"));
        }

        /// <summary>
        /// A multilingual text holding one entry in language 1031.
        /// </summary>
        private static MultilingualText Text(string text)
        {
            var result = new MultilingualText();
            result.AddText(text, 1031);
            return result;
        }

        /// <summary>
        /// A choice question "Is the exit free?" (Yes right, No wrong) and a value question "How
        /// many exits?" (2) of the topic Fire, an open question of the topic First aid, in one
        /// part of a test printed two columns a page.
        /// </summary>
        private static PrintDataLayer PrintedTest()
        {
            // Questions are kept in order and printed two columns a page; the expected page breaks
            // in the print tests depend on both settings.
            var dl = new PrintDataLayer { Test = Test.New(Guid.NewGuid()) };
            dl.Test.Title = dl.Test.TitleForLearners = "Fire safety";
            dl.Test.Mode = Test.TestMode.Exam;
            dl.Test.MixQuestions = Test.MixQuestionsMode.OrderQuestions;
            dl.Test.ColumnsPerPrintPage = 2;
            QuestionCategoryTopic fire = dl.Topic("Fire"), aid = dl.Topic("First aid");

            Question choice = TestEngineTests.ChoiceQuestion(out AnswerPartChoice yes, out AnswerPartChoice no);
            choice.LayoutableElements.Add(Text("<p>Is the exit free?</p>"));
            yes.LayoutableElements.Add(Text("Yes"));
            no.LayoutableElements.Add(Text("No"));
            ((QuestionPartChoice)choice.QuestionElements[0]).SelectableAnswers = 1;

            Question value = Question.New(Question.QuestionType.Value);
            value.LayoutableElements.Add(Text("How many exits?"));
            QuestionPartValue valuePart = QuestionPartValue.New(AnswerElementValue.New());
            // The value question's expected answer "2" appears in the solution sheet and as "[2]"
            // in the simple print.
            valuePart.AnswerSpecifications.Add(AnswerValueSpecification.New(AnswerValueText.New("2", 1031)));
            value.AddElement(valuePart);

            Question open = Question.New(Question.QuestionType.Open);
            open.LayoutableElements.Add(Text("What do you do first?"));
            QuestionPartOpen openPart = QuestionPartOpen.New(AnswerElementOpen.New());
            // The open question's answer text "Call for help" is what the solution sheet and the
            // simple print show.
            openPart.AnswerSpecifications.Add(AnswerOpenSpecification.New(AnswerValueText.New("Call for help", 1031), PlainMultilingualText.New("help", 1031), 3));
            open.AddElement(openPart);

            TestPart part = TestPart.New();
            // Each topic gets its own pool and block, with the topic id set on the block, so the
            // part holds two blocks: Fire with the choice and value questions, then First aid with
            // the open question.
            foreach (var topic in new[] { new { Topic = fire, Questions = new[] { choice, value } }, new { Topic = aid, Questions = new[] { open } } })
            {
                QuestionPool pool = QuestionPool.New();
                foreach (Question q in topic.Questions)
                {
                    // Each question is also registered in Questions and Parents so the print
                    // rendering can load it and find its topic.
                    dl.Questions[q.Id] = q;
                    dl.Parents[q.Id] = topic.Topic;
                    pool.AddQuestionId(q.Id, QuestionPool.AssignmentMode.Randomly);
                }
                QuestionBlock block = QuestionBlock.New();
                block.BasePool = pool;
                block.TopicId = topic.Topic.Id;
                part.QuestionBlocks.Add(block);
            }
            dl.Test.TestParts.Add(part);
            return dl;
        }

        [Fact]
        public void TestIsPrintedAsExerciseBookletAndAnswerPattern()
        {
            PrintDataLayer dl = PrintedTest();
            dl.Test.PrintFooterLeft = PlainMultilingualText.New("Safety office", 1031);
            var rendering = new PrintTestRendering(dl)
            {
                AppUser = TestData.User(TestData.Mandator(resources: Resources)),
                Id = dl.Test.Id.ToString(),
                LanguageId = 1031
            };
            string html = null;

            // The callback keeps the result only when finished is true. html is read right after
            // Run returns, so the test expects Run to have finished by then.
            rendering.Run((sender, finished, percent, message, result) => { if (finished) html = (string)result; });

            // The split matches only a div whose class is exactly "Page" or begins with "Page "
            // (not "PageNumber", "PageColumn" or "PageFooterLeft"). pages[0] is whatever comes
            // before the first page, hence Length - 1 pages.
            string[] pages = Regex.Split(html, "<div class=\"Page[ \"]");
            Assert.Equal(10, pages.Length - 1);
            // Pages 1 to 3 are the exercise booklet: a title page, the Fire questions, then First
            // aid. They carry no page numbers.
            Assert.Contains("<h2 class=\"ExerciseBookletTitle\">Fire safety</h2>", pages[1]);
            Assert.Contains("<h4 class=\"ExerciseBookletQuestionTopic\">Fire</h4>", pages[2]);
            Assert.Contains("<div>&nbsp;1</div>", pages[2]);
            Assert.Contains("<div class=\"ExerciseBookletQuestionText\"><p>Is the exit free?</p></div>", pages[2]);
            Assert.Contains("<p>a</p></td><td align=\"left\" class=\"ExerciseBookletAnswerGap\"><p>-</p></td><td align=\"left\" class=\"ExerciseBookletAnswerText\"><div>Yes</div>", pages[2]);
            Assert.Contains("<div class=\"ExerciseBookletQuestionText\">How many exits?</div><div><table><tr valign=\"top\"><td align=\"left\" class=\"ExerciseBookletAnswerText\"><div>_________________</div>", pages[2]);
            Assert.Contains("<h4 class=\"ExerciseBookletQuestionTopic\">First aid</h4>", pages[3]);
            // The open question leaves three writing lines, each of 80 underscores followed by
            // CRLF.
            Assert.Equal(3, Regex.Matches(pages[3], "_{80}\r\n").Count);
            Assert.DoesNotContain("PageNumber", string.Concat(pages[1], pages[2], pages[3]));

            // Page 4 counts the questions of each topic: Fire 2 and First aid 1.
            Assert.Contains("<p>Fire</p></td><td align=\"right\" width=\"25%\" class=\"AnswerPatternQuestionsColumn\"><p>2 questions</p>", pages[4]);
            Assert.Contains("<p>First aid</p></td><td align=\"right\" width=\"25%\" class=\"AnswerPatternQuestionsColumn\"><p>1 questions</p>", pages[4]);
            // Page 6 is the blank answer sheet: both choices in parentheses and an empty box for
            // the value question.
            Assert.Contains("<p class=\"AnswerPatternQuestionNumber\">001</p></td><td align=\"center\" width=\"14%\" class=\"AnswerPatternQuestionColumn\"><p class=\"AnswerPatternQuestionParagraph\">(a)</p></td><td align=\"center\" width=\"14%\" class=\"AnswerPatternQuestionColumn\"><p class=\"AnswerPatternQuestionParagraph\">(b)</p>", pages[6]);
            Assert.Contains("<p class=\"AnswerPatternQuestionNumber\">002</p></td><td width=\"40%\" class=\"AnswerPatternValueQuestionBox\" colspan=\"10\"><p>&nbsp;</p>", pages[6]);
            // Page 8 is the solution sheet: only the right choice (a) is in parentheses, followed
            // by the expected value 2 and the open answer text.
            Assert.Contains("<p class=\"AnswerPatternQuestionParagraph\">(a)</p></td><td align=\"center\" width=\"14%\" class=\"AnswerPatternQuestionColumn\"><p class=\"AnswerPatternQuestionParagraph\">b</p>", pages[8]);
            Assert.Contains("<p class=\"AnswerPatternQuestionNumber\">002</p></td><td width=\"40%\" class=\"AnswerPatternQuestionColumn\" colspan=\"10\"><p class=\"AnswerPatternQuestionParagraph\">2</p>", pages[8]);
            Assert.Contains("<p class=\"AnswerPatternQuestionParagraph\">PrintQuestionRendering.AnswerText: Call for help</p>", pages[8]);
            // Pages 4 to 10 carry their page numbers.
            for (int page = 4; page <= 10; page++)
                Assert.Contains("<div class=\"PageNumber\">" + page + "</div>", pages[page]);
            // The left footer appears on all ten pages; no right footer is rendered because only
            // the left one is set.
            Assert.Equal(10, Regex.Matches(html, "<div class=\"PageFooterLeft\">Safety office</div>").Count);
            Assert.DoesNotContain("PageFooterRight", html);
        }

        /// <summary>
        /// Prints whatever the id string names. The tests pass a bare test id for booklet plus
        /// answer sheets, "testId,1" for the simple print and "sessionId,3" for a session's result
        /// details.
        /// </summary>
        private static string Print(PrintDataLayer dl, string id)
        {
            var rendering = new PrintTestRendering(dl)
            {
                AppUser = TestData.User(TestData.Mandator(resources: Resources)),
                Id = id,
                LanguageId = 1031
            };
            string html = null;
            rendering.Run((sender, finished, percent, message, result) => { if (finished) html = (string)result; });
            return html;
        }

        [Fact]
        public void SubQuestionIsPrintedWithItsOwnAnswers()
        {
            PrintDataLayer dl = PrintedTest();
            // Picks the question whose first element is a choice part out of those registered by
            // PrintedTest.
            Question choice = System.Linq.Enumerable.First(dl.Questions.Values, q => q.QuestionElements[0] is QuestionPartChoice);
            Question sub = TestEngineTests.ChoiceQuestion(out AnswerPartChoice closed, out _);
            closed.LayoutableElements.Add(Text("Closed"));
            // The sub-question becomes a further element of the choice question, and its own
            // answer text "Closed" must appear in the print.
            choice.AddElement(sub);

            string html = Print(dl, dl.Test.Id + ",1");

            Assert.Contains("<div>Closed</div>", html);
        }

        [Fact]
        public void SimpleModePrintsTheQuestionsAloneInOneColumnUnderTheTestsTitle()
        {
            PrintDataLayer dl = PrintedTest();

            string html = Print(dl, dl.Test.Id + ",1");

            string[] pages = Regex.Split(html, "<div class=\"Page[ \"]");
            // Simple mode gives three numbered pages in a single full-width column even though the
            // test asks for two. The test title heads the first page as a topic heading.
            Assert.Equal(3, pages.Length - 1);
            Assert.Contains("<td class=\"PageColumn\" valign=\"top\" width=\"100%\"><h4 class=\"ExerciseBookletQuestionTopic\">Fire safety</h4><h4 class=\"ExerciseBookletQuestionTopic\">Fire</h4>", pages[1]);
            // The right choice is shown as (a) and the wrong one as plain b, the value question
            // shows its expected answer as [2], and the open question shows the solution label key
            // and its answer text.
            Assert.Contains("<p>(a)</p>", pages[1]);
            Assert.Contains("<p>b</p>", pages[1]);
            Assert.Contains("<div>[2]</div>", pages[2]);
            Assert.Contains("<div>PrintExerciseBooklet.Solution:</div></td></tr><tr valign=\"top\"><td align=\"left\" class=\"ExerciseBookletAnswerText\"><div>Call for help</div>", pages[3]);
            for (int page = 1; page <= 3; page++)
                Assert.Contains("<div class=\"PageNumber\">" + page + "</div>", pages[page]);
            Assert.DoesNotContain("AnswerPattern", html);
            Assert.DoesNotContain("ExerciseBookletTitle", html);
        }

        [Fact]
        public void ResultDetailsPrintTheLearnersSessionAfterItsResultsWithHisAnswersMarked()
        {
            PrintDataLayer dl = PrintedTest();
            // The session takes its questions from the test in order, so index 0 is the choice
            // question, 1 the value question and 2 the open question; the answers below depend on
            // that order.
            TestSession session = TestSession.New(dl.Test, dl, false);
            List<TestSessionQuestion> questions = session.Parts[0].SessionQuestions;
            var choice = (QuestionPartChoice)questions[0].Question.QuestionElements[0];
            // AnswerParts[1] is "No", the wrong choice.
            choice.Answers.Add(AnswerChoice.New(choice.AnswerParts[1].Id));
            ((QuestionPart)questions[1].Question.QuestionElements[0]).Answers.Add(AnswerValueText.New("3", 1031));
            ((QuestionPart)questions[2].Question.QuestionElements[0]).Answers.Add(AnswerValueText.New("Call for help now", 1031));
            session.Evaluate();
            session.State = TestSession.TestSessionState.Finished;
            dl.Sessions.Add(session);

            string html = Print(dl, session.Id + ",3");

            string[] pages = Regex.Split(html, "<div class=\"Page[ \"]");
            // Page 1 holds the results page; pages 2 and 3 hold the marked questions. No answer
            // sheets are printed.
            Assert.Equal(3, pages.Length - 1);
            Assert.Contains("<DIV class=\"TestResultContent\">", pages[1]);
            Assert.Contains(">The test was  passed.</P>", pages[1]);
            Assert.Contains("<p>(a)</p></td><td align=\"left\" class=\"ExerciseBookletAnswerGap\"><p>-</p></td><td align=\"left\" class=\"ExerciseBookletAnswerText\"><div>Yes</div>", pages[2]);
            Assert.Contains("<p>b*</p></td><td align=\"left\" class=\"ExerciseBookletAnswerGap\"><p>-</p></td><td align=\"left\" class=\"ExerciseBookletAnswerText\"><div>No</div>", pages[2]);
            // The learner's answers are marked with an asterisk: "b*" for the chosen No, and "[2]
            // - *3" for the expected 2 next to the given 3.
            Assert.Contains("<div>[2] - *3</div>", pages[2]);
            // The open answer is shown in brackets, followed by CRLF.
            Assert.Contains("<div>[Call for help now]\r\n</div>", pages[3]);
            Assert.DoesNotContain("AnswerPattern", html);
        }

        /// <summary>
        /// A test of the questions in one block of the topic Fire, printed one column a page.
        /// </summary>
        private static PrintDataLayer TestOf(params Question[] questions)
        {
            // Leaves the test mode unset and prints one column a page.
            var dl = new PrintDataLayer { Test = Test.New(Guid.NewGuid()) };
            dl.Test.Title = dl.Test.TitleForLearners = "Fire safety";
            dl.Test.MixQuestions = Test.MixQuestionsMode.OrderQuestions;
            dl.Test.ColumnsPerPrintPage = 1;
            QuestionCategoryTopic fire = dl.Topic("Fire");
            QuestionPool pool = QuestionPool.New();
            foreach (Question q in questions)
            {
                dl.Questions[q.Id] = q;
                dl.Parents[q.Id] = fire;
                pool.AddQuestionId(q.Id, QuestionPool.AssignmentMode.Randomly);
            }
            QuestionBlock block = QuestionBlock.New();
            block.BasePool = pool;
            block.TopicId = fire.Id;
            TestPart part = TestPart.New();
            part.QuestionBlocks.Add(block);
            dl.Test.TestParts.Add(part);
            return dl;
        }

        [Fact]
        public void ClozeIsPrintedWithItsGapBetweenTheTextsAroundIt()
        {
            Question cloze = Question.New(Question.QuestionType.Cloze);
            QuestionPartValue part = QuestionPartValue.New(AnswerElementValue.New());
            // Insert at index 0 puts "The exit is" ahead of the part's other elements and Add puts
            // "free." after them, so the gap is printed between the two texts and the expected
            // answer "kept" appears in the solution sheet.
            part.LayoutableElements.Insert(0, Text("The exit is"));
            part.LayoutableElements.Add(Text("free."));
            part.AnswerSpecifications.Add(AnswerValueSpecification.New(AnswerValueText.New("kept", 1031)));
            cloze.AddElement(part);
            PrintDataLayer dl = TestOf(cloze);

            string html = Print(dl, dl.Test.Id.ToString());

            Assert.Contains("<div class=\"ExerciseBookletQuestionText\">The exit is _________________</div><div class=\"ExerciseBookletQuestionText\">free.</div>", html);
            Assert.Contains("<p class=\"AnswerPatternQuestionParagraph\">kept</p>", html);
        }

        [Theory]
        [InlineData(Question.QuestionType.SingleChoice, 1, "(a)", "(b)")]
        [InlineData(Question.QuestionType.MultipleChoice, 1, "[1]", "[2]")]
        [InlineData(Question.QuestionType.SingleChoice, 2, "[1]", "[2]")]
        public void LockedQuestionIsLeftOutOfTheBookletAndTheAnswerSheetWhoseChoicesAreLetteredForOneAnswer(
            Question.QuestionType type, int selectable, string first, string second)
        {
            // The locked question comes first in the pool. Because it is left out, the remaining
            // choice question is numbered 1 and no 002 row appears on the answer sheet.
            Question locked = TestEngineTests.ChoiceQuestion(out _, out _);
            locked.LayoutableElements.Add(Text("Locked question"));
            locked.LockedForPrinting = true;
            Question choice = TestEngineTests.ChoiceQuestion(out _, out _);
            // Choices are lettered (a), (b) only for a single-choice question with one selectable
            // answer; multiple choice, or two selectable answers, numbers them [1], [2].
            choice.Type = type;
            ((QuestionPartChoice)choice.QuestionElements[0]).SelectableAnswers = selectable;
            PrintDataLayer dl = TestOf(locked, choice);

            string html = Print(dl, dl.Test.Id.ToString());

            Assert.DoesNotContain("Locked question", html);
            Assert.Contains("<div>&nbsp;1</div>", html);
            Assert.DoesNotContain("<div>&nbsp;2</div>", html);
            Assert.DoesNotContain(">002<", html);
            Assert.Contains("<p class=\"AnswerPatternQuestionNumber\">001</p></td><td align=\"center\" width=\"14%\" class=\"AnswerPatternQuestionColumn\"><p class=\"AnswerPatternQuestionParagraph\">"
                + first + "</p></td><td align=\"center\" width=\"14%\" class=\"AnswerPatternQuestionColumn\"><p class=\"AnswerPatternQuestionParagraph\">" + second + "</p>", html);
        }

        [Fact]
        public void NewTestIsPrintedOneColumnAPageWithoutItsColumnsSet()
        {
            PrintDataLayer dl = TestOf(TestEngineTests.ChoiceQuestion(out _, out _));
            // ColumnsPerPrintPage is never set on this test. It reuses the parts of the test built
            // by TestOf, and SaveTest replaces that test in the layer so the print finds the new
            // one by its id.
            Test fresh = Test.New(Guid.NewGuid());
            fresh.Title = fresh.TitleForLearners = "Fire safety";
            fresh.TestParts.AddRange(dl.Test.TestParts);
            dl.SaveTest(fresh, SerializeOptions.Default, null);

            string html = Print(dl, fresh.Id.ToString());

            // Without a column setting the page has a single full-width column.
            Assert.Contains("<td class=\"PageColumn\" valign=\"top\" width=\"100%\"><h4 class=\"ExerciseBookletQuestionTopic\">Fire</h4>", html);
        }
    }
}
