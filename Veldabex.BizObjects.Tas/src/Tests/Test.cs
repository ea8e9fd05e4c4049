using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core.Enums;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A test (exam, exercise, poll or feedback): its parts with their question pools, its
    /// settings for execution, results and printing, and its versioning data. A test made by
    /// New() and given an Id loads itself from the database (InitPageData).
    /// </summary>
    [Serializable]
    public partial class Test : AbstractModelBase<Guid>, IAuthorized
    {
        /// <summary>
        /// Stored as ints and compared by order (Mode &gt;= Poll): do not renumber.
        /// </summary>
        public enum TestMode
        {
            Exam = 0,
            Exercise = 1,
            EducationalTest = 2,
            Poll = 3,
            Feedback = 4
        }

        public enum MixQuestionsMode
        {
            MixQuestions = 0,
            OrderQuestions = 1
        }

        public enum EnumPrintResultDetails
        {
            None = 0,
            Summary = 1,
            Details = 2
        }

        public enum TestResultCalulcationMode
        {
            Summary = 0,
            ByTopic = 1,
            BySubjectGroup = 2
        }

        public Guid CreationId = Guid.NewGuid();
        public Guid MandatorId = Guid.Empty;
        public int? Version;
        public int? MainVersion;
        public DateTime VersionCreated;
        public DateTime? Created;
        public string CreatedBy;
        public int? CreatedByUserId;
        public DateTime? Modified;
        public string ModifiedBy;
        public int? ModifiedByUserId;
        public DateTime? Deleted;
        public string DeletedBy;
        public int? DeletedByUserId;

        public string Title;
        public string TitleForLearners;
        public string Description;
        public string Tag;
        public TestMode Mode = TestMode.Exam;
        public MixQuestionsMode MixQuestions = MixQuestionsMode.MixQuestions;

        public MixQuestionsMode QuestionOrdering
        {
            get { return MixQuestions; }
        }
        public TasPlayer PlayerId = TasPlayer.Plan1;
        public ItemType ItemType;
        public int? LearningTypeId;
        public string LearningContent;
        public int EducationTime;
        public bool IsVisibleInEducationCard;
        public bool CanRescore;

        public Guid? CertificateId;
        public bool PrintPageNumbers;
        public short ColumnsPerPrintPage = 1;
        public PlainMultilingualText PrintFooterLeft;
        public PlainMultilingualText PrintFooterRight;
        public bool PrintCertificate;
        public bool PrinterOnly;
        public EnumPrintResultDetails PrintResultDetails;
        public bool EnableResultPrinting;

        public bool ConsiderExcludingQuestions;
        public bool ConsiderLearningTargets;
        public bool EnableTestPartSelection;
        public bool Frozen;
        public bool IsTemplate;
        public bool MixAnswerPartOrder;
        public bool ManualOrdering;
        public int? MainSubjectGroupThreshold;
        public int? OtherSubjectGroupsThreshold;
        public int? MaximumAnswerAttempts;
        public int? MaximumExecutions;
        public TestResultCalulcationMode ResultCalculationMode;
        public bool SaveStatisticalInformations;
        public bool ShowProgressBar;
        public bool ShowResultBulb;
        public bool ShowResults;
        public bool ShowRevision;
        public bool ShowSolution;
        public bool ShowWrongQuestions;
        public int SummaryPassingThreshold;
        public bool UseGrading;
        public int? TimeLimit;
        public bool GenerateLearnwayRecommendations;
        public int NavigationLanguageId = -1;
        public string StartPageText = "";
        public string ResultPageText = "";
        public bool UseStandardStartPageText = true;
        public bool UseStandardResultPageText = true;
        public int CheckLRbeforeExecution;
        public bool ResetScormData;
        public string TrainerInfo;
        public bool IsLinkGenerated;
        public bool IsInfoLinkGenerated;
        public bool IsReadFromCache;

        public int? StatusOverrideInitialSpanMonths;
        public int? StatusOverrideSpanMonths;
        public int? StatusOverrideAlertSpanMonths;
        public List<int> RecertificationExcludedTargetGroups = new List<int>();
        public List<int> RecertificationExcludedTargetGroupsOriginal = new List<int>();
        public int? RequalificationPeriodType;
        public int? RequalificationSpanMonths;

        /// <summary>
        /// A finished session kept with the test (frozen test).
        /// </summary>
        public TestSession FrozenTestSession;

        /// <summary>
        /// Sessions of this test write their questions into their own XML.
        /// </summary>
        public bool SerializeXMLWithTestSessionQuestions;

        public List<TestPart> TestParts = new List<TestPart>();

        private List<TestGrade> _grades = new List<TestGrade>();

        [NonSerialized]
        private DataLayer _questionSource;

        private Veldabex.BizObjects.Authorization.Authorization _authorization;

        /// <summary>
        /// The options the test is read and written with.
        /// </summary>
        public SerializeOptions XmlSerializeOptions;

        private Test()
        {
        }

        /// <summary>
        /// An empty test to be loaded: set Id (and Version for an older one), then InitPageData.
        /// </summary>
        public static Test New()
        {
            return new Test();
        }

        public static Test New(Guid creationId)
        {
            return new Test() { Id = Guid.NewGuid(), CreationId = creationId };
        }

        protected override void LoadDataFromDatabase(AppUser currentUser)
        {
            Test loaded = new DataLayerDb().GetTestData(Id.Value, currentUser != null ? currentUser.UserId : 0, Version ?? -1, XmlSerializeOptions ?? SerializeOptions.Default);
            if (loaded != null)
            {
                CopyFrom(loaded);
            }
        }

        protected override void SaveDataToDatabase(AppUser currentUser)
        {
            Save(XmlSerializeOptions ?? SerializeOptions.Default, currentUser);
        }

        /// <summary>
        /// Takes over every value of the other test.
        /// </summary>
        private void CopyFrom(Test that)
        {
            Id = that.Id;
            foreach (System.Reflection.FieldInfo field in typeof(Test).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            {
                field.SetValue(this, field.GetValue(that));
            }
        }

        /// <summary>
        /// Saves the test in the database.
        /// </summary>
        public void Save(SerializeOptions options, AppUser appUser)
        {
            new DataLayerDb().SaveTest(this, options, appUser != null ? (int?)appUser.UserId : null);
        }

        public void Save(SerializeOptions options, int currentUserId)
        {
            new DataLayerDb().SaveTest(this, options, currentUserId);
        }

        /// <summary>
        /// Takes the pools of the category out of every block; a block whose base pool it was
        /// loses its pool.
        /// </summary>
        public void RemoveQuestionCategory(Guid categoryId)
        {
            foreach (TestPart part in TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (block.BasePool == null)
                    {
                        continue;
                    }
                    if (block.BasePool.QuestionCategoryId == categoryId)
                    {
                        block.BasePool = null;
                    }
                    else
                    {
                        RemovePools(block.BasePool, categoryId);
                    }
                }
            }
        }

        private static void RemovePools(QuestionPool pool, Guid categoryId)
        {
            foreach (QuestionPool child in new List<QuestionPool>(pool.QuestionPools))
            {
                if (child.QuestionCategoryId == categoryId)
                {
                    pool.RemoveChild(child);
                }
                else
                {
                    RemovePools(child, categoryId);
                }
            }
        }

        /// <summary>
        /// Gives the question the mode in the pools of the categories on its path (from the
        /// question tree down to the category holding it): where a pool has it already its mode
        /// changes, and the pool of the last category takes it when it lacks it.
        /// </summary>
        public void AddQuestion(Guid questionId, List<QuestionCategory> pathToQuestion, QuestionPool.AssignmentMode mode)
        {
            if (pathToQuestion == null || pathToQuestion.Count == 0)
            {
                return;
            }
            Guid lastCategoryId = pathToQuestion[pathToQuestion.Count - 1].Id;
            foreach (TestPart part in TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (block.BasePool != null)
                    {
                        AddQuestion(block.BasePool, questionId, pathToQuestion, lastCategoryId, mode);
                    }
                }
            }
        }

        private static void AddQuestion(QuestionPool pool, Guid questionId, List<QuestionCategory> path, Guid lastCategoryId, QuestionPool.AssignmentMode mode)
        {
            if (pool.QuestionAssigmentModes.ContainsKey(questionId) || pool.QuestionCategoryId == lastCategoryId)
            {
                pool.AddQuestionId(questionId, mode);
            }
            foreach (QuestionPool child in pool.QuestionPools)
            {
                if (path.Exists(c => c.Id == child.QuestionCategoryId) || child.QuestionAssigmentModes.ContainsKey(questionId))
                {
                    AddQuestion(child, questionId, path, lastCategoryId, mode);
                }
            }
        }

        public Veldabex.BizObjects.Authorization.Authorization Authorization
        {
            get { return _authorization; }
            set { _authorization = value; }
        }

        public Right OrgUnitRightDefaultValue
        {
            get { return Right.Read; }
        }

        public Right GlobalRightDefaultValue
        {
            get { return Right.None; }
        }

        public List<TestGrade> Grades
        {
            get { return _grades; }
        }

        public void AddGrade(TestGrade grade)
        {
            _grades.Add(grade);
        }

        /// <summary>
        /// True when both lists hold the same bands with the same names, in order.
        /// </summary>
        public bool CompareGrades(List<TestGrade> grades)
        {
            if (grades == null || grades.Count != _grades.Count)
            {
                return false;
            }
            for (int i = 0; i < grades.Count; i++)
            {
                TestGrade a = _grades[i];
                TestGrade b = grades[i];
                if (a.LowerThreshold != b.LowerThreshold || a.UpperThreshold != b.UpperThreshold)
                {
                    return false;
                }
                foreach (int lang in a.Name == null ? new List<int>() : new List<int>(a.Name.GetLanguages()))
                {
                    if (b.Name == null || a.Name.GetText(lang) != b.Name.GetText(lang))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The data layer the test's questions are read from when a session is made.
        /// </summary>
        public DataLayer QuestionSource
        {
            get { return _questionSource; }
        }

        public void SetQuestionSource(DataLayer dataLayer)
        {
            _questionSource = dataLayer;
        }

        /// <summary>
        /// The number of questions a session of the test asks.
        /// </summary>
        public int GetQuestionCount()
        {
            int count = 0;
            foreach (TestPart part in TestParts)
            {
                count += part.GetQuestionCount();
            }
            return count;
        }

        /// <summary>
        /// The question categories of the blocks' pools; with topics, the blocks' topics too.
        /// </summary>
        public List<Guid> GetQuestionCategoryIds(bool withTopics)
        {
            List<Guid> result = new List<Guid>();
            foreach (TestPart part in TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (withTopics && block.TopicId != Guid.Empty && !result.Contains(block.TopicId))
                    {
                        result.Add(block.TopicId);
                    }
                    if (block.BasePool != null)
                    {
                        AddCategoryIds(block.BasePool, result);
                    }
                }
            }
            return result;
        }

        private static void AddCategoryIds(QuestionPool pool, List<Guid> result)
        {
            if (pool.QuestionCategoryId != Guid.Empty && !result.Contains(pool.QuestionCategoryId))
            {
                result.Add(pool.QuestionCategoryId);
            }
            foreach (QuestionPool child in pool.QuestionPools)
            {
                AddCategoryIds(child, result);
            }
        }

        /// <summary>
        /// The ids of the questions with that assignment mode in all blocks.
        /// </summary>
        public List<Guid> GetQuestionIdsByMode(QuestionPool.AssignmentMode mode)
        {
            List<Guid> result = new List<Guid>();
            foreach (TestPart part in TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (block.BasePool != null)
                    {
                        result.AddRange(block.BasePool.GetQuestionIdsByMode(mode));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Brings the pools of every block in line with their categories in the question tree
        /// (after questions moved or were removed); true when a pool changed.
        /// </summary>
        public bool RebuildQuestionPools(QuestionCategory questionTree)
        {
            Dictionary<Guid, QuestionCategory> categories = new Dictionary<Guid, QuestionCategory>();
            Stack<QuestionCategory> stack = new Stack<QuestionCategory>();
            if (questionTree != null)
            {
                stack.Push(questionTree);
            }
            while (stack.Count > 0)
            {
                QuestionCategory category = stack.Pop();
                categories[category.Id] = category;
                foreach (QuestionCategory child in category.Children)
                {
                    stack.Push(child);
                }
            }
            bool changed = false;
            foreach (TestPart part in TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    if (block.BasePool != null && block.BasePool.Rebuild(categories))
                    {
                        changed = true;
                    }
                }
            }
            return changed;
        }
    }
}
