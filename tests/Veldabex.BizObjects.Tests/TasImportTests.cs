using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Questions;
using Xunit;
using QuestionBlock = Veldabex.BizObjects.Tas.Tests.QuestionBlock;
using QuestionPool = Veldabex.BizObjects.Tas.Tests.QuestionPool;
using TasTest = Veldabex.BizObjects.Tas.Tests.Test;
using TestPart = Veldabex.BizObjects.Tas.Tests.TestPart;
using TestSession = Veldabex.BizObjects.Tas.Tests.TestSession;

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
            public ReadingImport() : base(BOMandator.DefaultMandator.Id, 0, "ada", 1031, "import", false)
            {
            }

            public Dictionary<Guid, Question> Questions => _dataQuestions;
            public Dictionary<Guid, QuestionCategory> Categories => _dataCategories;
            public QuestionCategory Tree => _questionTree;
            public List<IdPair> QuestionTasks => _taskSyncQuestions;
        }

        private static string Xml(Action<XmlWriter> write)
        {
            var text = new StringWriter();
            var writer = new XmlTextWriter(text);
            write(writer);
            writer.Flush();
            return text.ToString();
        }

        private static string Package(int fileVersion, Question question, Guid seminarId)
        {
            Guid treeId = Guid.NewGuid();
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

        private static string WriteFile(string content, bool zipped)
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
            Question question = TestEngineTests.ChoiceQuestion(out _, out _);
            question.Name = PlainMultilingualText.New("Fluchtwege", 1031);
            question.Modified = new DateTime(2026, 11, 30, 8, 15, 0);
            Guid seminarId = Guid.NewGuid();
            string path = WriteFile(Package(2, question, seminarId), false);
            try
            {
                var import = new ReadingImport();
                QuestionsImport.PackageInfo info = import.ImportFromFile(path);

                Assert.Equal("Fire safety", info.PackageName);
                Assert.Equal(1, info.NrQuestions);
                Assert.Equal(1, info.NrQuestionCategories);
                Assert.Equal("Brandschutz", info.Seminars);
                Assert.Equal(Xml(w => question.ToXml(w, SerializeOptions.Default)), Xml(w => import.Questions[question.Id].ToXml(w, SerializeOptions.Default)));
                Assert.Equal("BS-1", ((QuestionCategorySeminar)import.Categories[seminarId]).CatalogName);
                Assert.Equal(new List<Guid> { question.Id }, import.Tree.Children[0].QuestionIds);
                Assert.Same(import.Tree, import.Tree.Children[0].Parent);
            }
            finally
            {
                File.Delete(path);
            }
        }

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

                Assert.Equal(QuestionsImportExportBase.ETransferType.ByTimestamp, import.QuestionTasks[0].SyncType);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    public class TasImportTests
    {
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

            Assert.True(test.RebuildQuestionPools(tree));

            QuestionPool pool = block.BasePool.QuestionPools[0];
            Assert.Equal(questionsAfter, pool.LocalQuestionIds.Count);
            Assert.Equal(QuestionPool.AssignmentMode.Directly, pool.QuestionAssigmentModes[kept]);
            Assert.DoesNotContain(removed, pool.LocalQuestionIds);
            Assert.Equal(assigned, pool.LocalQuestionIds.Contains(added));
            Assert.False(test.RebuildQuestionPools(tree));
        }

        [Fact]
        public void FrozenSessionIsMadeAgainFromTheQuestionsAsTheyAreNow()
        {
            var dl = new TestEngineTests.MemoryDataLayer();
            TasTest test = TasTest.New(Guid.NewGuid());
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
            test.FrozenTestSession = TestSession.New(test, dl, true);

            Question imported = (Question)changed.Clone();
            imported.Name = PlainMultilingualText.New("Neu", 1031);
            dl.Questions[changed.Id] = imported;
            dl.Questions.Remove(deleted.Id);
            TestSession session = TestSession.NewFromFrozenTestSession(test, dl, true, false, false);

            Assert.Equal(test.FrozenTestSession.Id, session.Id);
            Assert.Equal(new List<Guid> { changed.Id, kept.Id }, session.Parts[0].SessionQuestions.ConvertAll(q => q.Question.Id));
            Assert.Equal("Neu", session.Parts[0].SessionQuestions[0].Question.Name.GetText(1031, true));
            Assert.Equal(1, session.Parts[0].SessionQuestions[1].IndexWithinPart);
        }
    }
}
