using System;
using System.Collections.Generic;
using Veldabex.BizObjects.Authorization;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A test (exam, exercise, poll or feedback): its parts with their question pools, its
    /// settings for execution, results and printing, and its versioning data.
    /// </summary>
    [Serializable]
    public class Test : IAuthorized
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

        public Guid? Id = Guid.NewGuid();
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
        public TasPlayer PlayerId = TasPlayer.Standard;
        public ItemType ItemType;
        public int? LearningTypeId;
        public string LearningContent;
        public int EducationTime;
        public bool IsVisibleInEducationCard;
        public bool CanRescore;

        public Guid? CertificateId;
        public bool PrintPageNumbers;
        public short ColumnsPerPrintPage;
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

        private Test()
        {
        }

        public static Test New(Guid creationId)
        {
            return new Test() { CreationId = creationId };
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
    }
}
