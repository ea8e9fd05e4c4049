/*
 * Exercises the question and test engine around exchange and display: reading question sync
 * packages from plain or zipped files, exporting a saved test, writing tests to XML and back,
 * copying them for import, remapping and rebuilding question pools, renewing frozen sessions, and
 * building the texts the test player shows. Classes that touch the database share the Database
 * collection, which keeps xUnit from running them in parallel with one another. Helpers here build
 * packages, tests and finished sessions that other classes reuse. Every temporary package file is
 * deleted in a finally block, so failed asserts leave no file behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.ReactRendering;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.Core.DTO.TasPlayer;
using Xunit;
using QuestionBlock = Veldabex.BizObjects.Tas.Tests.QuestionBlock;
using QuestionPool = Veldabex.BizObjects.Tas.Tests.QuestionPool;
using TasTest = Veldabex.BizObjects.Tas.Tests.Test;
using TestPart = Veldabex.BizObjects.Tas.Tests.TestPart;
using TestGrade = Veldabex.BizObjects.Tas.Tests.TestGrade;
using TestImportExport = Veldabex.BizObjects.Tas.Tests.TestImportExport;
using TestSession = Veldabex.BizObjects.Tas.Tests.TestSession;
using TestSessionPart = Veldabex.BizObjects.Tas.Tests.TestSessionPart;
using TestSessionQuestion = Veldabex.BizObjects.Tas.Tests.TestSessionQuestion;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// Reading a question sync package: the package file is kept in the file store.
    /// </summary>
    [Collection("Database")]
    public class TasImportDatabaseTests
    {
        /// <summary>
        /// The importer with what it read from the package in view.
        /// </summary>
        private class ReadingImport : QuestionsImport
        {
            /// <summary>
            /// Uses the default mandator with fixed settings; the properties below expose fields of
            /// the importer so tests can check the questions, categories, question tree and
            /// question tasks a read produced.
            /// </summary>
            public ReadingImport() : base(BOMandator.DefaultMandator.Id, 0, "ada", 1031, "import", false)
            {
            }

            public Dictionary<Guid, Question> Questions => _dataQuestions;
            public Dictionary<Guid, QuestionCategory> Categories => _dataCategories;
            public QuestionCategory Tree => _questionTree;
            public List<IdPair> QuestionTasks => _taskSyncQuestions;
        }

        /// <summary>
        /// Runs a write action on an XmlTextWriter over a StringWriter and returns the text; Flush
        /// moves anything the writer still holds into the StringWriter before it is read. Comparing
        /// these strings is how the tests check that serialised objects match.
        /// </summary>
        private static string Xml(Action<XmlWriter> write)
        {
            var text = new StringWriter();
            var writer = new XmlTextWriter(text);
            write(writer);
            writer.Flush();
            return text.ToString();
        }

        /// <summary>
        /// Builds a sync package in the given file version with one seminar category and one
        /// question: Tasks marks the seminar as a new id and the question as a replacement, Data
        /// holds the seminar with its catalog name and the question's own XML, and Structure places
        /// the seminar under a question-tree root that lists the question id. Package, creation and
        /// tree ids are new on every call.
        /// </summary>
        internal static string Package(int fileVersion, Question question, Guid seminarId)
        {
            Guid treeId = Guid.NewGuid();
            // The seminar name goes through the same multilingual-text serialisation as the
            // question's texts, so the importer reads it as such text.
            string seminarName = Xml(w => PlainMultilingualText.New("Brandschutz", 1031).ToXml(w, SerializeOptions.Default));
            return "<?xml version=\"1.0\"?>" +
                $"<Veldabex fileversion=\"{fileVersion}\"><Synchronisation>" +
                "<Package id=\"" + Guid.NewGuid() + "\" creationDate=\"01.12.2026\" user=\"ada\" name=\"Fire safety\">" +
                "<Tasks>" +
                $"<TaskSyncTasQuestionCategory id=\"{seminarId}\" creation_id=\"{Guid.NewGuid()}\" sync_type=\"NewId\" />" +
                $"<TaskSyncTasQuestion id=\"{question.Id}\" creation_id=\"{question.CreationId}\" sync_type=\"Replace\" />" +
                "</Tasks><Data>" +
                $"<TasQuestionCategories><QuestionCategorySeminar id=\"{seminarId}\" creationId=\"{Guid.NewGuid()}\" catalogName=\"BS-1\">" +
                $"<Name>{seminarName}</Name></QuestionCategorySeminar></TasQuestionCategories>" +
                "<TasQuestions>" + Xml(w => question.ToXml(w, SerializeOptions.Default)) + "</TasQuestions>" +
                "</Data><Structure>" +
                $"<QuestionCategory id=\"{treeId}\" creationId=\"{Guid.NewGuid()}\" specialPurpose=\"QuestionTree\"><Children>" +
                $"<QuestionCategorySeminar id=\"{seminarId}\" creationId=\"{Guid.NewGuid()}\"><QuestionIds><QuestionId id=\"{question.Id}\" /></QuestionIds></QuestionCategorySeminar>" +
                "</Children></QuestionCategory>" +
                "</Structure></Package></Synchronisation></Veldabex>";
        }

        /// <summary>
        /// Writes the package under a new temporary name, either as plain UTF-8 XML or as a zip
        /// with one entry, and the extension follows the chosen form. Disposing the ZipOutputStream
        /// finishes the archive and by default closes the file, so the file is complete before its
        /// path is returned.
        /// </summary>
        internal static string WriteFile(string content, bool zipped)
        {
            string path = Path.Combine(Path.GetTempPath(), "veldabex-sync-" + Guid.NewGuid().ToString("N") + (zipped ? ".zip" : ".xml"));
            byte[] data = Encoding.UTF8.GetBytes(content);
            if (!zipped)
            {
                File.WriteAllBytes(path, data);
                return path;
            }
            using (var zip = new ZipOutputStream(File.Create(path)))
            {
                zip.PutNextEntry(new ZipEntry("package.xml"));
                zip.Write(data, 0, data.Length);
            }
            return path;
        }

        [Fact]
        public void QuestionOfASyncPackageIsReadAndWrittenBackAsItWasExported()
        {
            // The out parameters for the right and wrong answer parts are not needed here.
            Question question = TestEngineTests.ChoiceQuestion(out _, out _);
            question.Name = PlainMultilingualText.New("Fluchtwege", 1031);
            question.Modified = new DateTime(2026, 11, 30, 8, 15, 0);
            Guid seminarId = Guid.NewGuid();
            string path = WriteFile(Package(2, question, seminarId), false);
            try
            {
                var import = new ReadingImport();
                // ImportFromFile reads the whole package, returning a summary and filling the
                // collections ReadingImport exposes.
                QuestionsImport.PackageInfo info = import.ImportFromFile(path);

                Assert.Equal("Fire safety", info.PackageName);
                Assert.Equal(1, info.NrQuestions);
                Assert.Equal(1, info.NrQuestionCategories);
                // With one seminar the summary's Seminars text is just its name.
                Assert.Equal("Brandschutz", info.Seminars);
                // The imported question must serialise to exactly the same XML as the exported
                // one.
                Assert.Equal(Xml(w => question.ToXml(w, SerializeOptions.Default)), Xml(w => import.Questions[question.Id].ToXml(w, SerializeOptions.Default)));
                Assert.Equal("BS-1", ((QuestionCategorySeminar)import.Categories[seminarId]).CatalogName);
                Assert.Equal(new List<Guid> { question.Id }, import.Tree.Children[0].QuestionIds);
                // Reading the structure links each child category back to its parent, here the
                // question-tree root.
                Assert.Same(import.Tree, import.Tree.Children[0].Parent);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Versions 1 and 2 are read, zipped or not, while 3 and 0 give no package info; only
        /// version 2 is tried as a zip.
        /// </summary>
        [Theory]
        [InlineData(2, true, true)]
        [InlineData(1, false, true)]
        [InlineData(3, false, false)]
        [InlineData(0, false, false)]
        public void PackageIsReadZippedOrPlainInTheFileVersionsItKnows(int fileVersion, bool zipped, bool read)
        {
            Question question = TestEngineTests.ChoiceQuestion(out _, out _);
            string path = WriteFile(Package(fileVersion, question, Guid.NewGuid()), zipped);
            try
            {
                var import = new ReadingImport();
                QuestionsImport.PackageInfo info = import.ImportFromFile(path);

                Assert.Equal(read, info != null);
                // On success the error message is an empty string, not null; on rejection it names
                // the version found.
                Assert.Equal(read ? "" : $"File version {fileVersion} not supported (expected version up to 2)!", import.LastErrorMessage);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReplacedQuestionsAreSynchronisedByTimestampOnRequest()
        {
            Question question = TestEngineTests.ChoiceQuestion(out _, out _);
            string path = WriteFile(Package(2, question, Guid.NewGuid()), false);
            try
            {
                var import = new ReadingImport();
                import.ImportFromFile(path);
                import.SyncQuestionsByTimeStamp();

                // The package asked for Replace, and the call switches that question task to
                // ByTimestamp after reading.
                Assert.Equal(QuestionsImportExportBase.ETransferType.ByTimestamp, import.QuestionTasks[0].SyncType);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// A test saved in the database exported with the ids of what it refers to.
    /// </summary>
    [Collection("Database")]
    public class TasTestExportDatabaseTests
    {
        [Fact]
        public void SavedTestIsExportedWithTheCreationIdsOfItsCategoryAndQuestions()
        {
            // Builds real database records: a mandator, an author, a saved question, a category
            // holding it, and an item of type Test whose id the test then takes.
            var mandator = DatabaseTests.NewMandator();
            var author = AppUser.Get(DatabaseTests.NewUser(mandator, "author"), false);
            var dl = new Veldabex.BizObjects.Tas.DataLayers.DataLayerDb();
            Question question = TestEngineTests.ChoiceQuestion(out _, out _);
            question.MandatorId = mandator.Id;
            dl.SaveQuestion(question, new SerializeOptions(), author.UserId);
            QuestionCategory category = QuestionCategory.New();
            category.MandatorId = mandator.Id;
            category.AddQuestion(question);
            dl.SaveQuestionCategory(category, new SerializeOptions(), author.UserId);
            Guid id = BOItems.SaveItem(author.UserId, mandator.Id, null, new Veldabex.Core.DTO.Item { ItemTypeId = (int)Veldabex.Core.Enums.ItemType.Test, Title = "Safety exam" }, null);
            TasTest test = TasTest.New(Guid.NewGuid());
            test.Id = id;
            test.MandatorId = mandator.Id;
            // The author's initial authorization values are set on the test before it is saved.
            Authorization.Authorization.SetInitialAuthorizationValues(test, author);
            TestPart part = TestPart.New();
            QuestionBlock block = QuestionBlock.New();
            block.BasePool = QuestionPool.New();
            // The pool refers to the saved category and question, so the export lists both with
            // their creation ids.
            block.BasePool.QuestionCategoryId = category.Id;
            block.BasePool.AddQuestionId(question.Id, QuestionPool.AssignmentMode.Directly);
            part.QuestionBlocks.Add(block);
            test.TestParts.Add(part);
            test.Save(SerializeOptions.Default, author);

            var output = new MemoryStream();
            // The same id is passed twice; the asserts below expect a single Test element.
            new TestImportExport(mandator.Id, author).Export(output, new[] { id.ToString(), id.ToString() });
            var xml = new XmlDocument();
            // GetString keeps a leading UTF-8 byte order mark as a character, which is trimmed
            // before the text is parsed.
            xml.LoadXml(Encoding.UTF8.GetString(output.ToArray()).TrimStart('\uFEFF'));

            XmlElement exported = (XmlElement)xml.SelectSingleNode("/TasTests/Test");
            Assert.Equal(1, xml.SelectNodes("/TasTests/Test").Count);
            Assert.Equal(test.CreationId.ToString(), exported.GetAttribute("CreationId"));
            // Besides the test, the export lists each referenced category with its id and creation
            // id, and each referenced question with its creation id.
            XmlElement categoryIds = (XmlElement)xml.SelectSingleNode("/TasTests/QuestionCategoryIds/QuestionCategory");
            Assert.Equal(category.Id.ToString(), categoryIds.GetAttribute("id"));
            Assert.Equal(category.CreationId.ToString(), categoryIds.GetAttribute("creation_id"));
            XmlElement questionIds = (XmlElement)xml.SelectSingleNode("/TasTests/QuestionIds/Question");
            Assert.Equal(question.CreationId.ToString(), questionIds.GetAttribute("creation_id"));
        }
    }

    public class TasImportTests
    {
        /// <summary>
        /// A pool bound to one category, with Assigned as given and each id added in Directly mode.
        /// </summary>
        private static QuestionPool CategoryPool(Guid categoryId, bool assigned, params Guid[] questionIds)
        {
            QuestionPool pool = QuestionPool.New();
            pool.QuestionCategoryId = categoryId;
            pool.Assigned = assigned;
            foreach (Guid id in questionIds)
                pool.AddQuestionId(id, QuestionPool.AssignmentMode.Directly);
            return pool;
        }

        [Theory]
        [InlineData(true, 2)]
        [InlineData(false, 1)]
        public void TestPoolsFollowTheirCategoriesInTheImportedTree(bool assigned, int questionsAfter)
        {
            // kept is in both the pool and the category, removed only in the pool, added only in
            // the category.
            Guid kept = Guid.NewGuid(), removed = Guid.NewGuid(), added = Guid.NewGuid();
            QuestionCategory tree = QuestionCategory.New();
            QuestionCategory topic = QuestionCategory.New();
            tree.AddChild(topic);
            topic.RealQuestionIds.AddRange(new[] { kept, added });
            TasTest test = TasTest.New(Guid.NewGuid());
            TestPart part = TestPart.New();
            QuestionBlock block = QuestionBlock.New();
            block.BasePool = QuestionPool.New();
            block.BasePool.AddChildPool(CategoryPool(topic.Id, assigned, kept, removed));
            part.QuestionBlocks.Add(block);
            test.TestParts.Add(part);

            // An assigned pool takes over the category's questions, 2 in all, while an unassigned
            // one only drops questions its category lacks, leaving 1. The first rebuild reports a
            // change.
            Assert.True(test.RebuildQuestionPools(tree));

            QuestionPool pool = block.BasePool.QuestionPools[0];
            Assert.Equal(questionsAfter, pool.LocalQuestionIds.Count);
            // A question that stays keeps its assignment mode.
            Assert.Equal(QuestionPool.AssignmentMode.Directly, pool.QuestionAssigmentModes[kept]);
            Assert.DoesNotContain(removed, pool.LocalQuestionIds);
            Assert.Equal(assigned, pool.LocalQuestionIds.Contains(added));
            // A second rebuild finds nothing to change and returns false.
            Assert.False(test.RebuildQuestionPools(tree));
        }

        [Fact]
        public void FrozenSessionIsMadeAgainFromTheQuestionsAsTheyAreNow()
        {
            var dl = new TestEngineTests.MemoryDataLayer();
            TasTest test = TasTest.New(Guid.NewGuid());
            // With OrderQuestions the test expects the session to keep pool order, which the
            // position asserts below rely on.
            test.MixQuestions = TasTest.MixQuestionsMode.OrderQuestions;
            TestPart part = TestPart.New();
            QuestionBlock block = QuestionBlock.New();
            Question changed = dl.Add(Question.QuestionDifficulty.Easy);
            Question deleted = dl.Add(Question.QuestionDifficulty.Easy);
            Question kept = dl.Add(Question.QuestionDifficulty.Easy);
            block.BasePool = QuestionPool.New();
            foreach (Question q in new[] { changed, deleted, kept })
                block.BasePool.AddQuestionId(q.Id, QuestionPool.AssignmentMode.Directly);
            part.QuestionBlocks.Add(block);
            test.TestParts.Add(part);
            // The frozen session is made from the questions as they are at this point.
            test.FrozenTestSession = TestSession.New(test, dl, true);

            Question imported = (Question)changed.Clone();
            imported.Name = PlainMultilingualText.New("Neu", 1031);
            // Afterwards one question is replaced by a renamed copy with the same id and another
            // is deleted from the data layer.
            dl.Questions[changed.Id] = imported;
            dl.Questions.Remove(deleted.Id);
            // Renewing keeps the frozen session's id, drops the deleted question, picks up the
            // renamed one and renumbers the rest: kept moves from index 2 to index 1.
            TestSession session = TestSession.NewFromFrozenTestSession(test, dl, true, false, false);

            Assert.Equal(test.FrozenTestSession.Id, session.Id);
            Assert.Equal(new List<Guid> { changed.Id, kept.Id }, session.Parts[0].SessionQuestions.ConvertAll(q => q.Question.Id));
            Assert.Equal("Neu", session.Parts[0].SessionQuestions[0].Question.Name.GetText(1031, true));
            Assert.Equal(1, session.Parts[0].SessionQuestions[1].IndexWithinPart);
        }

        /// <summary>
        /// Same approach as Xml in the database test class, applied to a whole test.
        /// </summary>
        private static string TestXml(TasTest test)
        {
            var text = new StringWriter();
            var writer = new XmlTextWriter(text);
            test.ToXml(writer, SerializeOptions.Default);
            writer.Flush();
            return text.ToString();
        }

        /// <summary>
        /// An exam of two parts, the second with a pause, whose block draws from a category pool
        /// with a sub-pool, graded, with a footer and a reminder template.
        /// </summary>
        private static TasTest ExportedTest(out Guid question, out Guid subQuestion)
        {
            // Each optional setting here gets a value, so the round-trip and copy tests compare
            // more than defaults.
            TasTest test = TasTest.New(Guid.NewGuid());
            test.Title = "Brandschutz";
            test.Mode = TasTest.TestMode.Exercise;
            test.TimeLimit = 1800;
            test.Modified = new DateTime(2026, 12, 1, 9, 30, 0);
            test.FirstReminderVariantTemplateId = Guid.NewGuid();
            test.PrintFooterLeft = PlainMultilingualText.New("Seite", 1031);
            test.RecertificationExcludedTargetGroups.Add(7);
            test.AddGrade(TestGrade.New(50, 100, PlainMultilingualText.New("bestanden", 1031)));
            question = Guid.NewGuid();
            subQuestion = Guid.NewGuid();
            // Two parts: only the second has a pause, with a limit of 300, and the first's limit
            // stays null.
            for (int p = 0; p < 2; p++)
            {
                TestPart part = TestPart.New();
                part.HasPause = p == 1;
                part.PauseTimeLimit = p == 1 ? (int?)300 : null;
                test.TestParts.Add(part);
            }
            QuestionBlock block = QuestionBlock.New();
            block.TopicId = Guid.NewGuid();
            // The assigned base pool holds question and has UserMax 3; its unassigned child pool
            // holds subQuestion, and the block goes into the second part.
            block.BasePool = CategoryPool(Guid.NewGuid(), true, question);
            block.BasePool.UserMax = 3;
            block.BasePool.AddChildPool(CategoryPool(Guid.NewGuid(), false, subQuestion));
            test.TestParts[1].QuestionBlocks.Add(block);
            return test;
        }

        [Fact]
        public void TestIsExportedToXmlAndReadBackAsItWas()
        {
            TasTest test = ExportedTest(out Guid question, out Guid subQuestion);
            string xml = TestXml(test);

            TasTest read = TasTest.NewFromXml(new XmlTextReader(new StringReader(xml)), SerializeOptions.Default);

            // Writing the read test gives the very same XML, so every serialised field survived
            // the round trip; the asserts below check single values.
            Assert.Equal(xml, TestXml(read));
            Assert.Equal(test.Id, read.Id);
            Assert.Equal(TasTest.TestMode.Exercise, read.Mode);
            Assert.Equal(test.Modified, read.Modified);
            Assert.Equal(test.FirstReminderVariantTemplateId, read.FirstReminderVariantTemplateId);
            Assert.Null(read.SecondReminderVariantTemplateId);
            Assert.Equal(300, read.TestParts[1].PauseTimeLimit);
            QuestionPool pool = read.TestParts[1].QuestionBlocks[0].BasePool;
            // Directly assigned ids come from the base pool first, then from its child pool.
            Assert.Equal(new List<Guid> { question, subQuestion }, pool.GetQuestionIdsByMode(QuestionPool.AssignmentMode.Directly));
            // The child pool's Parent is set again on reading.
            Assert.Same(pool, pool.QuestionPools[0].Parent);
            Assert.Equal("bestanden", read.Grades[0].Name.GetText(1031, true));
        }

        [Fact]
        public void ImportedCopyKeepsTheCreationIdAndGetsIdsOfItsOwn()
        {
            TasTest test = ExportedTest(out _, out _);
            var dl = new TestEngineTests.MemoryDataLayer();
            // A third part with one stored question is added before the frozen session is made, so
            // that session has a question in part index 2 to compare.
            TestPart frozenPart = TestPart.New();
            QuestionBlock block = QuestionBlock.New();
            block.BasePool = QuestionPool.New();
            block.BasePool.AddQuestionId(dl.Add(Question.QuestionDifficulty.Easy).Id, QuestionPool.AssignmentMode.Directly);
            frozenPart.QuestionBlocks.Add(block);
            test.TestParts.Add(frozenPart);
            test.FrozenTestSession = TestSession.New(test, dl, true);

            // CloneSynchronized keeps the CreationId but gives the test, its parts, pools and
            // frozen session new ids; the session question points at the copy's part while keeping
            // the same question.
            TasTest copy = (TasTest)test.CloneSynchronized();

            Assert.Equal(test.CreationId, copy.CreationId);
            Assert.NotEqual(test.Id, copy.Id);
            Assert.NotEqual(test.TestParts[2].Id, copy.TestParts[2].Id);
            Assert.NotEqual(test.TestParts[1].QuestionBlocks[0].BasePool.QuestionPools[0].Id, copy.TestParts[1].QuestionBlocks[0].BasePool.QuestionPools[0].Id);
            Assert.NotEqual(test.FrozenTestSession.Id, copy.FrozenTestSession.Id);
            Assert.Equal(copy.TestParts[2].Id, copy.FrozenTestSession.Parts[2].SessionQuestions[0].TestPartId);
            Assert.Equal(test.FrozenTestSession.Parts[2].SessionQuestions[0].Question.Id, copy.FrozenTestSession.Parts[2].SessionQuestions[0].Question.Id);
        }

        [Fact]
        public void PoolQuestionsAreMappedToTheMandatorsQuestionsAndTheMissingReported()
        {
            Guid mapped = Guid.NewGuid(), missing = Guid.NewGuid(), local = Guid.NewGuid();
            // Both ids start in Directly mode; adding mapped again in Locked mode replaces its
            // mode, as the assert on local shows.
            QuestionPool pool = CategoryPool(Guid.Empty, false, mapped, missing);
            pool.AddQuestionId(mapped, QuestionPool.AssignmentMode.Locked);

            // Only mapped has an entry: it is replaced by local with its mode carried over, and
            // missing is dropped from the pool and returned as a message.
            List<string> notFound = pool.MapQuestionIdsToDbIds(new Dictionary<Guid, Guid> { { mapped, local } });

            Assert.Equal(new List<Guid> { local }, pool.LocalQuestionIds);
            Assert.Equal(QuestionPool.AssignmentMode.Locked, pool.QuestionAssigmentModes[local]);
            Assert.Equal(new List<string> { "Missing question id=" + missing }, notFound);
        }

        [Fact]
        public void FileWithoutTheTestsElementImportsNothing()
        {
            var import = new TestImportExport(Guid.NewGuid(), null);

            // Import still returns true when the root element is not the tests element; it records
            // an error and logs zero imports.
            Assert.True(import.Import(new MemoryStream(Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Items appVersion=\"1.0.0.0\" />"))));

            Assert.Equal("Content not found!", import.LastErrorMessage);
            Assert.StartsWith("0 Test(s) Successfully imported.", import.LastLogDescription);
        }
    }

    /// <summary>
    /// The results the test player shows after a test.
    /// </summary>
    public class TasReactResultsTests
    {
        /// <summary>
        /// Resource texts by key; the expected strings in these tests are built from these words.
        /// </summary>
        private static readonly Dictionary<string, string> Resources = new Dictionary<string, string>
        {
            { "TasWebPlayer.ResultOf", "of" },
            { "Learner.Test.ResultsPoints", "points" },
            { "LearnerDesktop.Tests.TestResults.Passed", "passed" },
            { "LearnerDesktop.Tests.TestResults.NotPassed", "not passed" },
            { "LearnerDesktop.Tests.TestResults.Grade", "Grade" }
        };

        /// <summary>
        /// Internal so the database result test can use the same user and texts.
        /// </summary>
        internal static AppUser User() => TestData.User(TestData.Mandator(resources: Resources));

        private static TestSessionQuestion Answered(bool right, Guid topicId, Guid subjectGroupId, string name)
        {
            // A choice question whose one answer picks the right or the wrong answer part, placed
            // in the given topic and subject group and marked answered.
            Question q = TestEngineTests.ChoiceQuestion(out AnswerPartChoice r, out AnswerPartChoice w);
            q.Name.AddText(name, 1031);
            ((QuestionPart)q.QuestionElements[0]).Answers.Add(AnswerChoice.New(right ? r.Id : w.Id));
            TestSessionQuestion tsq = TestSessionQuestion.New(q);
            tsq.TopicId = topicId;
            tsq.SubjectGroupId = subjectGroupId;
            tsq.State = TestSessionQuestion.QuestionState.Answered;
            return tsq;
        }

        /// <summary>
        /// A finished exam: fire (subject group safety) answered 2 of 2, first aid (subject group
        /// health) 1 of 2, the second first aid question wrong.
        /// </summary>
        internal static TestSession Finished(TasPrintTests.PrintDataLayer dl, TasTest.TestResultCalulcationMode calculation)
        {
            // The data layer holds the test, the topics and the calculation mode chosen by the
            // caller; 3 right of 4 gives 75 %, above the threshold of 70.
            dl.Test = TasTest.New(Guid.NewGuid());
            dl.Test.Mode = TasTest.TestMode.Exam;
            dl.Test.ResultCalculationMode = calculation;
            dl.Test.SummaryPassingThreshold = 70;
            QuestionCategory safety = dl.Topic("Safety"), health = dl.Topic("Health");
            QuestionCategory fire = dl.Topic("Fire"), aid = dl.Topic("First aid");
            TestSession session = TestSession.New(dl.Test, dl, false);
            TestSessionPart part = TestSessionPart.New();
            part.SessionQuestions.Add(Answered(true, fire.Id, safety.Id, "Exits"));
            part.SessionQuestions.Add(Answered(true, fire.Id, safety.Id, "Extinguisher"));
            part.SessionQuestions.Add(Answered(true, aid.Id, health.Id, "Bandage"));
            part.SessionQuestions.Add(Answered(false, aid.Id, health.Id, "Recovery position"));
            session.Parts.Add(part);
            // Evaluate scores the answers before the state is set to finished.
            session.Evaluate();
            session.State = TestSession.TestSessionState.Finished;
            return session;
        }

        /// <summary>
        /// One line per topic row, as title, colon and points.
        /// </summary>
        private static List<string> Rows(GroupResultContext group) => group.topicresults.ConvertAll(t => t.title + ": " + t.points);

        [Fact]
        public void PointsAreScoredPerTopic()
        {
            var dl = new TasPrintTests.PrintDataLayer();
            TestSession session = Finished(dl, TasTest.TestResultCalulcationMode.ByTopic);

            List<GroupResultContext> result = TestResults.PointResult(session, dl, User());

            // By topic gives a single group whose rows are the topics: 2 of 2 is 100 %, 1 of 2 is
            // 50 %.
            Assert.Single(result);
            Assert.Equal(new List<string> { "Fire: 2 of 2 points (100 % )", "First aid: 1 of 2 points (50 % )" }, Rows(result[0]));
        }

        [Fact]
        public void PointsAreScoredPerSubjectGroupWithItsTopics()
        {
            var dl = new TasPrintTests.PrintDataLayer();
            TestSession session = Finished(dl, TasTest.TestResultCalulcationMode.BySubjectGroup);

            List<GroupResultContext> result = TestResults.PointResult(session, dl, User());

            // By subject group gives a group for each, Safety then Health, each with its own total
            // points.
            Assert.Equal(new List<string> { "Safety", "Health" }, result.ConvertAll(g => g.title));
            Assert.Equal("2 of 2 points (100 % )", result[0].points);
            Assert.Equal("1 of 2 points (50 % )", result[1].points);
            // The Health group lists only its own topic, First aid.
            Assert.Equal(new List<string> { "First aid: 1 of 2 points (50 % )" }, Rows(result[1]));
        }

        [Fact]
        public void ASummaryResultHasNoPointRows()
        {
            var dl = new TasPrintTests.PrintDataLayer();
            TestSession session = Finished(dl, TasTest.TestResultCalulcationMode.Summary);

            // Summary mode scores no groups, so the list is empty.
            Assert.Empty(TestResults.PointResult(session, dl, User()));
        }

        [Fact]
        public void WrongQuestionsAreListedWithoutLinksOutsideTheDatabase()
        {
            var dl = new TasPrintTests.PrintDataLayer();
            TestSession session = Finished(dl, TasTest.TestResultCalulcationMode.Summary);

            // Only the wrongly answered question is listed; with this data layer the entry gets no
            // url.
            List<LinkContext> wrong = TestResults.WrongQuestions(session, dl, User(), "/");

            Assert.Equal("Recovery position", Assert.Single(wrong).title);
            Assert.Null(wrong[0].url);
        }
    }

    /// <summary>
    /// The result page text of a test (its [name] placeholder reads the user's name).
    /// </summary>
    [Collection("Database")]
    public class TasReactResultsDatabaseTests
    {
        /// <summary>
        /// In exam mode 3 correct of 4 gives 75 %, which is above the threshold of 70 and reads
        /// passed; in poll mode percentage and result stay empty, leaving two spaces before the
        /// grade. The grade band 70 to 100 holds 75, so the grade is good in both cases.
        /// </summary>
        [Theory]
        [InlineData(TasTest.TestMode.Exam, "3/4 75% passed Grade: good")]
        [InlineData(TasTest.TestMode.Poll, "3/4  Grade: good")]
        public void ResultPageTextGetsTheScoreAndForTestsThePercentageAndResult(TasTest.TestMode mode, string text)
        {
            var dl = new TasPrintTests.PrintDataLayer();
            TestSession session = TasReactResultsTests.Finished(dl, TasTest.TestResultCalulcationMode.Summary);
            session.Mode = mode == TasTest.TestMode.Exam ? TestSession.TestSessionMode.Exam : TestSession.TestSessionMode.Poll;
            session.UseGrading = true;
            session.Grades.Add(TestGrade.New(70, 100, PlainMultilingualText.New("good", 1031)));
            // [name] adds nothing for this user, as the expected texts end with the grade.
            dl.Test.ResultPageText = "[correct questions]/[number of questions] [percentage][test result] [grade][name]";

            Assert.Equal(text, TestResults.CustomTestResult(session, dl.Test, dl, TasReactResultsTests.User()));
        }
    }

    /// <summary>
    /// The text the test player shows before a test goes on.
    /// </summary>
    public class TasStartTextTests
    {
        private class PlayerContext : TestSessionContext
        {
            /// <summary>
            /// Opens the session with the given id from the data layer through the base
            /// constructor.
            /// </summary>
            public PlayerContext(Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, Guid testSessionId) : base(dl, testSessionId, true, false)
            {
            }

            /// <summary>
            /// Gives the context a user whose resource texts are the short words the expected start
            /// texts are built from.
            /// </summary>
            public override void CreateAppUser(TasTest test)
            {
                _appUser = TestData.User(TestData.Mandator(resources: new Dictionary<string, string>
                {
                    { "TasWebPlayer.PauseBreak", "Break." },
                    { "TasWebPlayer.PauseTextBeforeTimeLimit", "Go on in" },
                    { "TasWebPlayer.PauseTextAfterTimeLimit", "minutes." },
                    { "TasWebPlayer.UserFinishedPartBreak", "Part done." },
                    { "TasWebPlayer.UserFinishedLastPartBreak", "All parts done." },
                    { "TasWebPlayer.FinishAnnounced", "Time is up." }
                }));
            }
        }

        /// <summary>
        /// Paused at part 0 adds the countdown for that part's 300-second limit, while part 1 has
        /// no limit and gets only the break text; a finished part gives a different text when it is
        /// the last; Active has no start text and throws.
        /// </summary>
        [Theory]
        [InlineData(TestSession.TestSessionState.Paused, 0, "Break.<br /><br />Go on in&nbsp; <span id='timeLimit'></span> &nbsp;minutes.<script>document.getElementById('timeLimit').innerHTML = formatSeconds(timeLimit);</script>")]
        [InlineData(TestSession.TestSessionState.Paused, 1, "Break.")]
        [InlineData(TestSession.TestSessionState.UserFinishedPart, 0, "Part done.")]
        [InlineData(TestSession.TestSessionState.UserFinishedPart, 1, "All parts done.")]
        [InlineData(TestSession.TestSessionState.FinishAnnounced, 1, "Time is up.")]
        [InlineData(TestSession.TestSessionState.Active, 0, null)]
        public void StartTextFollowsTheSessionsState(TestSession.TestSessionState state, int partIndex, string text)
        {
            var dl = new TestEngineTests.MemoryDataLayer();
            dl.Test = TasTest.New(Guid.NewGuid());
            for (int p = 0; p < 2; p++)
            {
                TestPart part = TestPart.New();
                // Only the first part pauses, and each part gets its own stored question.
                part.HasPause = p == 0;
                part.PauseTimeLimit = p == 0 ? (int?)300 : null;
                QuestionBlock block = QuestionBlock.New();
                block.BasePool = QuestionPool.New();
                block.BasePool.AddQuestionId(dl.Add(Question.QuestionDifficulty.Easy).Id, QuestionPool.AssignmentMode.Directly);
                part.QuestionBlocks.Add(block);
                dl.Test.TestParts.Add(part);
            }
            TestSession session = TestSession.New(dl.Test, dl, true);
            session.State = state;
            session.CurrentPartIndex = partIndex;
            // The session is saved so that the context can load it by id.
            dl.SaveTestSession(session, SerializeOptions.Default);
            var context = new PlayerContext(dl, session.Id);

            // A null expected text marks the case that must throw with this message.
            if (text == null)
                Assert.Equal("Incorrect session state for splash", Assert.Throws<Exception>(() => TestStart.StartText(context)).Message);
            else
                Assert.Equal(text, TestStart.StartText(context));
        }
    }
}
