using System;
using System.Collections.Generic;
using System.Xml;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// The session's results by topic and subject group, its grade and its pass judged against
    /// the test's thresholds.
    /// </summary>
    public partial class TestSession
    {
        private const string XML_TAG_GRADE = "TestGrade";

        public bool UseGrading;
        private List<TestGrade> _grades = new List<TestGrade>();

        /// <summary>
        /// The grades taken over from the test.
        /// </summary>
        public List<TestGrade> Grades
        {
            get { return _grades; }
        }

        /// <summary>
        /// The grade whose band holds the session's percentage; null when none does.
        /// </summary>
        public TestGrade GetGrade()
        {
            double percentage = (double)GetScoringPercentage();
            return _grades.Find(g => g.Contains(percentage));
        }

        public int GetCorrectQuestionCount()
        {
            int count = 0;
            foreach (TestSessionPart part in _parts)
            {
                count += part.GetCorrectQuestionCount();
            }
            return count;
        }

        /// <summary>
        /// How often the learner has run the session's test (its feedback, for a feedback);
        /// 0 without a learner or where the data layer keeps no executions.
        /// </summary>
        public int GetNumberOfExecutionCount(DataLayer dl)
        {
            DataLayerDb db = dl as DataLayerDb;
            if (db == null || !UserId.HasValue)
            {
                return 0;
            }
            return Mode == TestSessionMode.Feedback ? db.GetTrainingFeedbackExecutionCount(TestId, UserId.Value) : db.GetTestExecutionCount(TestId, UserId.Value);
        }

        /// <summary>
        /// Passed(); a session calculated by subject group must besides reach the test's
        /// threshold in each subject group: the first group met the main group's threshold, the
        /// others the other groups' threshold.
        /// </summary>
        public bool Passed(DataLayer dl)
        {
            if (!Passed())
            {
                return false;
            }
            if (ResultCalculationMode != TestResultCalulcationMode.BySubjectGroup)
            {
                return true;
            }
            Test test = dl.GetTest(this, SerializeOptions.QuickTestInfo);
            if (test == null)
            {
                return true;
            }
            bool main = true;
            foreach (double percentage in GetSubjectGroupScorePercentage().Values)
            {
                int? threshold = main ? test.MainSubjectGroupThreshold : test.OtherSubjectGroupsThreshold;
                if (threshold.HasValue && percentage < threshold.Value)
                {
                    return false;
                }
                main = false;
            }
            return true;
        }

        /// <summary>
        /// The number of questions of each topic, topics in the order first met.
        /// </summary>
        public Dictionary<Guid, int> GetTopicsQuestionCount()
        {
            return Sum(q => q.TopicId, q => 1);
        }

        public Dictionary<Guid, int> GetTopicsCorrectQuestionCount()
        {
            return Sum(q => q.TopicId, q => q.IsCorrectlyAnswered == true ? 1 : 0);
        }

        public Dictionary<Guid, int> GetTopicScoreMax()
        {
            return Sum(q => q.TopicId, q => q.Question.GetScoringMax());
        }

        /// <summary>
        /// The points achieved in each topic, counted as the part counts them.
        /// </summary>
        public Dictionary<Guid, int> GetTopicScore()
        {
            return Sum(q => q.TopicId, Scoring);
        }

        /// <summary>
        /// Each topic's points as a whole percentage of its maximum (two decimals of the ratio
        /// rounded to even); 0 where a topic has no points to get.
        /// </summary>
        public Dictionary<Guid, double> GetTopicsScorePercentage()
        {
            return Percentages(GetTopicScore(), GetTopicScoreMax());
        }

        public Dictionary<Guid, double> GetSubjectGroupScorePercentage()
        {
            return Percentages(Sum(q => q.SubjectGroupId, Scoring), Sum(q => q.SubjectGroupId, q => q.Question.GetScoringMax()));
        }

        /// <summary>
        /// The subject groups of the questions in the order first met.
        /// </summary>
        public List<Guid> GetSubjectGroups()
        {
            return new List<Guid>(Sum(q => q.SubjectGroupId, q => 0).Keys);
        }

        /// <summary>
        /// The subject group of each topic (of its first question).
        /// </summary>
        public Dictionary<Guid, Guid> GetTopicsSubjectGroups()
        {
            Dictionary<Guid, Guid> groups = new Dictionary<Guid, Guid>();
            foreach (TestSessionPart part in _parts)
            {
                foreach (TestSessionQuestion q in part.SessionQuestions)
                {
                    if (!groups.ContainsKey(q.TopicId))
                    {
                        groups[q.TopicId] = q.SubjectGroupId;
                    }
                }
            }
            return groups;
        }

        private static int Scoring(TestSessionQuestion question)
        {
            bool correct = question.IsCorrectlyAnswered == true;
            int scoring = question.Question.GetScoring();
            if (correct && scoring == 0 && question.Question.RatingThreshold > 0)
            {
                scoring = question.Question.GetScoringMax();
            }
            return correct && scoring >= 0 ? scoring : 0;
        }

        private Dictionary<Guid, int> Sum(Func<TestSessionQuestion, Guid> key, Func<TestSessionQuestion, int> value)
        {
            Dictionary<Guid, int> sums = new Dictionary<Guid, int>();
            foreach (TestSessionPart part in _parts)
            {
                foreach (TestSessionQuestion q in part.SessionQuestions)
                {
                    Guid id = key(q);
                    int sum;
                    sums.TryGetValue(id, out sum);
                    sums[id] = sum + value(q);
                }
            }
            return sums;
        }

        private static Dictionary<Guid, double> Percentages(Dictionary<Guid, int> scores, Dictionary<Guid, int> maxima)
        {
            Dictionary<Guid, double> percentages = new Dictionary<Guid, double>();
            foreach (KeyValuePair<Guid, int> max in maxima)
            {
                percentages[max.Key] = max.Value > 0 ? (double)(Math.Round((decimal)scores[max.Key] / max.Value, 2, MidpointRounding.ToEven) * 100) : 0;
            }
            return percentages;
        }

        private void GradesToXml(XmlWriter writer, SerializeOptions options)
        {
            foreach (TestGrade grade in _grades)
            {
                writer.WriteStartElement(XML_TAG_GRADE);
                writer.WriteAttributeString("lowerThreshold", grade.LowerThreshold.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteAttributeString("upperThreshold", grade.UpperThreshold.ToString(SerializeOptions.s_SerializeCulture));
                if (grade.Name != null)
                {
                    grade.Name.ToXml(writer, options);
                }
                writer.WriteEndElement();
            }
        }

        private static TestGrade GradeFromXml(XmlReader reader, SerializeOptions options)
        {
            int lower = int.Parse(reader.GetAttribute("lowerThreshold"), SerializeOptions.s_SerializeCulture);
            int upper = int.Parse(reader.GetAttribute("upperThreshold"), SerializeOptions.s_SerializeCulture);
            PlainMultilingualText name = null;
            if (!reader.IsEmptyElement)
            {
                reader.Read();
                while (!(reader.Name == XML_TAG_GRADE && reader.NodeType == XmlNodeType.EndElement))
                {
                    if (reader.Name == "PlainMultilingualText" && reader.NodeType == XmlNodeType.Element)
                    {
                        name = PlainMultilingualText.NewFromXml(reader, options);
                    }
                    reader.Read();
                }
            }
            return TestGrade.New(lower, upper, name);
        }
    }
}
