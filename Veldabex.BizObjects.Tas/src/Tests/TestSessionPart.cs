using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Web.UI;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.DataAccess;
using vListItem = System.Web.UI.WebControls.ListItem;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A part of a test session holding its questions, time limit and pause settings.
    /// </summary>
    [Serializable]
    public class TestSessionPart : IXmlSerializable, ICloneable
    {
        // XML tag and attribute definitions
        private const string XML_TAG_ROOT = "TestSessionPart"; // root; TEST
        /// <summary>
        /// These attribute names are the persisted XML format. Renaming one stops older documents
        /// from being read.
        /// </summary>
        private const string XML_ATT_ID = "id"; // attribute
        private const string XML_ATT_TIMELIMIT = "timeLimit"; // attribute
        private const string XML_ATT_STARTDATE = "startDate"; // attribute
        private const string XML_ATT_ENDDATE = "endDate"; // attribute

        private const string XML_ATT_HASPAUSE = "hasPause"; // attribute
        private const string XML_ATT_PAUSETIMELIMIT = "pauseTimeLimit"; // attribute
        private const string XML_ATT_PAUSESTARTDATE = "pauseStartDate"; // attribute
        /// <summary>
        /// The spelling "pausEndDate" is what FromXml reads back, so it must stay the same in both
        /// directions.
        /// </summary>
        private const string XML_ATT_PAUSEENDDATE = "pausEndDate"; // attribute
        private const string XML_ATT_PAUSEISSKIPABLE = "pauseIsSkipable"; // attribute

        private const string XML_TAG_SESSIONQUESTIONS = "TestSessionQuestions";

        // XMLTAG only for backward compatibility, feature "Don't allow the testee to jump between questions"
        private const string XML_ATT_SORTQUESTIONSBYSTATE = "sortQuestionsByState"; //attribute

        /// <summary>
        /// Every new part, including one made by New or by Clone, gets a fresh id. FromXml replaces
        /// it only when the "id" attribute is present.
        /// </summary>
        private Guid _id = Guid.NewGuid();

        private List<TestSessionQuestion> _sessionQuestions = new List<TestSessionQuestion>();
        /// <summary>
        /// A value of -1 means no explicit count has been set, so the count is taken from
        /// _sessionQuestions. A value of 0 or more overrides the list.
        /// </summary>
        private int _sessionQuestionsCount = -1;
        /// <summary>
        /// This stays true until SessionQuestions is set to null or FromXml finds no question
        /// content.
        /// </summary>
        private bool _sessionQuestionsComplete = true;

        private double? _timeLimit = null;
        private DateTime? _startDate = null;
        private DateTime? _endDate = null;

        private int _currentQuestionIndex = 0;
        private Guid _currentQuestionId = Guid.Empty;
        private TestSessionQuestion _currentQuestion = null;

        /// <summary>
        /// Each of these is -1 while no explicit count has been set. The Get...Count methods count
        /// from the list only while the value is negative.
        /// </summary>
        private int _answeredQuestionsCount = -1;
        private int _correctQuestionsCount = -1;
        private int _incorrectQuestionsCount = -1;

        // pause
        private bool _hasPause = false;
        /// <summary>
        /// The value is in seconds. The setter never stores a negative value.
        /// </summary>
        private double? _pauseTimeLimit = null; // seconds
        private DateTime? _pauseStartDate = null;
        private DateTime? _pauseEndDate = null;
        private bool _pauseIsSkipable = true;

        /// <summary>
        /// Constructur
        /// </summary>
        private TestSessionPart()
        {
        }

        /// <summary>
        /// This public field is the only switch that makes ToXml write the questions element. It
        /// defaults to false, so by default only the attributes are written.
        /// </summary>
        public bool SerializeXMLWithTestSessionQuestions = false;

        /// <summary>
        /// Copy-Constructur
        /// </summary>
        /// <param name="that">record to copy</param>
        private TestSessionPart(TestSessionPart that)
        {
            // Explicit counts are copied unchanged, so a clone reports the same overrides as the
            // original.
            this._answeredQuestionsCount = that._answeredQuestionsCount;
            this._correctQuestionsCount = that._correctQuestionsCount;

            foreach (TestSessionQuestion q in that._sessionQuestions)
            {
                // Each question is cloned, so editing the copy's questions leaves the original
                // untouched.
                _sessionQuestions.Add(q.Clone() as TestSessionQuestion);
            }

            this._currentQuestionIndex = that._currentQuestionIndex;
            // The cached current question is rebuilt from the copied list. An index outside the
            // list falls back to 0 and leaves the cache empty.
            if (_sessionQuestions.Count > _currentQuestionIndex  && _currentQuestionIndex >= 0)
            {
                _currentQuestionId = _sessionQuestions[_currentQuestionIndex].Id;
                _currentQuestion = _sessionQuestions[_currentQuestionIndex];
            }
            else
            {
                _currentQuestionIndex = 0;
            }

            this._endDate = that._endDate;
            this._hasPause = that._hasPause;
            // A clone never shares the Id of its source.
            this._id = Guid.NewGuid();
            this._incorrectQuestionsCount = that._incorrectQuestionsCount;
            this._pauseEndDate = that._pauseEndDate;
            this._pauseIsSkipable = that._pauseIsSkipable;
            this._pauseStartDate = that._pauseStartDate;
            this._pauseTimeLimit = that._pauseTimeLimit;
            this._sessionQuestionsComplete = that._sessionQuestionsComplete;
            this._sessionQuestionsCount = that._sessionQuestionsCount;
            this._startDate = that._startDate;
            this._timeLimit = that._timeLimit;
        }

        /// <summary>
        /// Factory method to create a new Part
        /// </summary>
        /// <returns>The new created empty Part</returns>
        public static TestSessionPart New()
        {
            return new TestSessionPart();
        }

        /// <summary>
        /// The reader must be positioned at or before a TestSessionPart element. FromXml throws
        /// otherwise.
        /// </summary>
        public static TestSessionPart NewFromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            TestSessionPart part = new TestSessionPart();
            part.FromXml(reader, options);
            return part;
        }

        /// <summary>
        /// Clone the TestSessionPart
        /// </summary>
        /// <returns>cloned object</returns>
        public object Clone()
        {
            return new TestSessionPart(this);
        }

        /// <summary>
        /// Time Limit of Test session part 
        /// </summary>
        public double? TimeLimit
        {
            get
            {
                return _timeLimit;
            }
            set
            {
                _timeLimit = value;
            }
        }


        /// <summary>
        /// Remaining time (in seconds) concerning the total-test-time-limit
        /// </summary>
        public double? TimeRemaining
        {
            get
            {
                // Without both a limit and a start date there is nothing to count down, so the
                // result is null rather than 0.
                if (TimeLimit == null)
                {
                    return null;
                }
                else
                {
                    if (StartDate == null)
                    {
                        return null;
                    }
                }
                // Elapsed time is measured against DataLayer.DatabaseTime, not the local clock.
                // StartDate must therefore be on the same clock.
                DateTime systemNow = DataLayer.DatabaseTime;
                TimeSpan passed = systemNow.Subtract(StartDate.Value);
                double totalPassedTime = passed.TotalSeconds;

                // Overrun is clamped to 0. With a limit of 600 and 250 s elapsed the result is
                // 350. With 700 s elapsed it is 0, not -100.
                if (totalPassedTime > TimeLimit)
                {
                    return 0;
                }

                double remaining = TimeLimit.Value - passed.TotalSeconds;

                return remaining;
            }
        }

        /// <summary>
        /// Remaining time (in seconds) concerning the pause time limit of this part
        /// </summary>
        public double? PauseTimeRemaining
        {
            get
            {
                // This mirrors TimeRemaining, using the pause limit and the pause start instead.
                if (PauseTimeLimit == null)
                {
                    return null;
                }
                else
                {
                    if (PauseStartDate == null)
                    {
                        return null;
                    }
                }
                DateTime systemNow = DataLayer.DatabaseTime;
                TimeSpan passed = systemNow.Subtract(PauseStartDate.Value);
                double totalPassedTime = passed.TotalSeconds;

                // With a pause limit of 120 and 45 s elapsed the result is 75. Anything past 120 s
                // gives 0.
                if (totalPassedTime > PauseTimeLimit)
                {
                    return 0;
                }

                double remaining = PauseTimeLimit.Value - passed.TotalSeconds;

                return remaining;
            }
        }

        /// <summary>
        /// Date/time test has started by testee
        /// </summary>
        public DateTime? StartDate
        {
            get
            {
                return _startDate;
            }
            set
            {
                _startDate = value;
            }
        }

        /// <summary>
        /// Date/time test ended 
        /// </summary>
        public DateTime? EndDate
        {
            get
            {
                return _endDate;
            }
            set
            {
                _endDate = value;
            }
        }

        public DateTime? PauseStartDate
        {
            get
            {
                return _pauseStartDate;
            }
            set
            {
                _pauseStartDate = value;
            }
        }

        public DateTime? PauseEndDate
        {
            get
            {
                return _pauseEndDate;
            }
            set
            {
                _pauseEndDate = value;
            }
        }

        /// <summary>
        /// List of test questions of a test. If set with null value then the sessionquestions are
        /// considered complete.
        /// </summary>
        public List<TestSessionQuestion> SessionQuestions
        {
            get
            {
                return _sessionQuestions;
            }
            set
            {
                _sessionQuestions = value;
                // A non-null list discards every explicit count, so the counts are recalculated
                // from the new list.
                if (value != null)
                {
                    _sessionQuestionsCount = -1;
                    _answeredQuestionsCount = -1;
                    _correctQuestionsCount = -1;
                    _incorrectQuestionsCount = -1;
                }
                // Setting null marks the questions incomplete and keeps any explicit counts. Those
                // counts then become the only source of totals.
                _sessionQuestionsComplete = (value != null);
            }
        }

        /// <summary>
        /// Flag if the SessionQuestions (<seealso cref="TestSessionPart.SessionQuestions"/>) complete. 
        /// </summary>
        public bool SessionQuestionsComplete
        {
            get
            {
                return _sessionQuestionsComplete;
            }
            set
            {
                _sessionQuestionsComplete = value;
            }
        }

        /// <summary>
        /// Index of questions in sessionQuestion list of the test. Index only.
        /// </summary>
        public int CurrentQuestionIndex
        {
            get
            {
                return _currentQuestionIndex;
            }
            set
            {
                // Moving to another index drops the cached id and question, because they belonged
                // to the old position.
                if (_currentQuestionIndex != value)
                {
                    _currentQuestionId = Guid.Empty;
                    _currentQuestion = null;
                }
                _currentQuestionIndex = value;
            }
        }

        /// <summary>
        /// Gets and sets the Id of the current question. 
        /// If getting it when CurrentQuestionIndex >= SessionQuestions.Count it will return 
        /// the cached question if set. If even no cached question has been set it will return
        /// Guid.Empty.
        /// If setting it a cached question is set too.
        /// </summary>
        public Guid CurrentQuestionId
        {
            get
            {
                // An index past the end of the list falls back first to the cached id, then to the
                // cached question's id.
                if (CurrentQuestionIndex >= SessionQuestions.Count)
                {
                    if (_currentQuestionId != Guid.Empty)
                    {
                        return _currentQuestionId;
                    }
                    else if (_currentQuestion != null)
                    {
                        return _currentQuestion.Id;
                    }
                    return Guid.Empty;
                }

                return SessionQuestions[CurrentQuestionIndex].Id;
            }
            set
            {
                _currentQuestionId = value;
            }
        }

        /// <summary>
        /// The afore set current cached complete Question - This can be null!
        /// 
        /// NOTE: if the list of SesionQuestions has been set to something != null then "CurrentQuestion"
        /// will refer to this. You must set it to null to use the cached question. Sorry :-(
        /// 
        /// 
        /// </summary>
        public TestSessionQuestion CurrentQuestion
        {
            get
            {
                // This getter has a side effect. While the list has items, an index past the end
                // is moved to the last item, which also clears the cached question.
                if (CurrentQuestionIndex >= SessionQuestions.Count)
                {
                    if (SessionQuestions.Count > 0)
                    {
                        CurrentQuestionIndex = SessionQuestions.Count - 1;
                    }
                    else
                    {
                        // Only an empty list falls back to the cached question.
                        if (_currentQuestion != null)
                        {
                            return _currentQuestion;
                        }
                        return null;
                    }

                }
                return SessionQuestions[CurrentQuestionIndex];
            }
            set
            {
                _currentQuestion = value;
                // Setting null clears the cached question but keeps the cached id.
                if (value != null)
                {
                    _currentQuestionId = value.Id;
                }
            }
        }

        /// <summary>
        /// The current complete question including the cached one. Checks cache first.
        /// </summary>
        public TestSessionQuestion CurrentCompleteQuestion
        {
            get
            {
                // Unlike CurrentQuestion, the cache wins here even when the list holds a question
                // at the current index.
                if (_currentQuestion != null)
                {
                    // this one is used...
                    return _currentQuestion;
                }
                else if (CurrentQuestionIndex < SessionQuestions.Count)
                {
                    // ...or this one
                    return SessionQuestions[CurrentQuestionIndex];
                }
                return null;
            }
        }

        /// <summary>
        /// Flag: might this session part have a pause?
        /// </summary>
        public bool HasPause
        {
            get
            {
                return _hasPause;
            }
            set
            {
                _hasPause = value;
            }
        }

        public double? PauseTimeLimit
        {
            get
            {
                return _pauseTimeLimit;
            }
            set
            {
                if (value != null)
                {
                    // Negative limits are stored as 0, so PauseTimeRemaining is never above the
                    // limit.
                    if (value < 0)
                    {
                        value = 0;
                    }
                }
                _pauseTimeLimit = value;
            }
        }

        /// <summary>
        /// Flag: might the pause of this part be skipped?
        /// </summary>
        public bool PauseIsSkipable
        {
            get
            {
                return _pauseIsSkipable;
            }
            set
            {
                _pauseIsSkipable = value;
            }
        }

        /// <summary>
        /// Flag kept for backward compatibility: sort the questions by their state.
        /// </summary>
        public bool SortQuestionsByState
        {
            get
            {
                return _sortQuestionsByState;
            }
            set
            {
                _sortQuestionsByState = value;
            }
        }
        private bool _sortQuestionsByState = false;

        /// <summary>
        /// The TestSession Part Id. This one is not the same as the TestPart Id.
        /// </summary>
        public Guid Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// returns the number of questions
        /// </summary>
        /// <returns></returns>
        public int GetSessionQuestionsCount()
        {
            // An explicit count from SetSessionQuestionsCount takes precedence over the list,
            // which may be empty or null.
            if (_sessionQuestionsCount >= 0)
            {
                return _sessionQuestionsCount;
            }

            return _sessionQuestions.Count;
        }

        /// <summary>
        /// sets the number of all entire questions after SessionQuestions might have been set
        /// to null (and only test completion is relevant).
        /// </summary>
        public void SetSessionQuestionsCount(int n)
        {
            _sessionQuestionsCount = n;
        }

        /// <summary>
        /// Return true if currentquestion is the first one
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsCurrentQuestionFirst()
        {
            return ((CurrentQuestionIndex == 0));
        }

        /// <summary>
        /// Return true if currentquestion is the last one, considering paging
        /// </summary>
        /// <returns>true or false</returns>
        public bool IsCurrentQuestionLast()
        {
            // This uses GetSessionQuestionsCount, so an explicit total decides which index is last
            // even when the list is not loaded. With no questions the last index is -1.
            return ((CurrentQuestionIndex == (GetSessionQuestionsCount() - 1)));
        }


        /// <summary>
        /// Get SessionQuestion for given GUID
        /// </summary>
        /// <param name="id">GUID of question</param>
        /// <returns>SessionQuestion or null if not found</returns>
        public TestSessionQuestion GetSessionQuestion(Guid id)
        {
            // This compares the session question Id, not the underlying Question.Id.
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                if (q.Id == id)
                {
                    return q;
                }
            }
            return null;
        }

        /// <summary>
        /// Get a list of all topics referred in this test session part and a map counting the questions per topic.
        /// </summary>
        /// <returns>dictionary TopicId -> question count</returns>
        public Dictionary<Guid, int> GetQuestionCountByTopic()
        {
            Dictionary<Guid, int> topics = new Dictionary<Guid, int>();
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                // Each topic starts at 0 and is incremented on every occurrence. Topics A, A, B
                // give {A:2, B:1}.
                if (!topics.ContainsKey(q.TopicId))
                {
                    topics.Add(q.TopicId, 0);
                }
                topics[q.TopicId]++;
            }

            return topics;
        }

        /// <summary>
        /// Get Ids of all questions which are incorrectly answered
        /// </summary>
        /// <returns>list of ids, empty list if none is found</returns>
        public List<Guid> GetIncorrectQuestionIds()
        {
            List<Guid> incorrects = new List<Guid>();
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                if (q.IsCorrectlyAnswered == false)
                {
                    // This collects Question.Id, not the session question Id. Questions whose
                    // IsCorrectlyAnswered is still null are not included.
                    incorrects.Add(q.Question.Id);
                }
            }
            return incorrects;
        }

        /// <summary>
        /// Removes a number of questions in a TestSessionPart containing a certain topic id pseudo-randomly
        /// </summary>
        /// <param name="topicId">topic id to remove questions from</param>
        /// <param name="questionCount">number of questions to remove</param>
        public void RemoveQuestionsByTopic(Guid topicId, int questionCount)
        {
            // Zero or negative counts remove nothing.
            if (0 >= questionCount)
            {
                return;
            }

            int indexStart = -1;
            int indexEnd = -1;
            int index = 0;

            // This finds only the first contiguous run of questions with the topic. Topics A, B,
            // B, C, B with topicId B give start 1 and end 2, and the B at index 4 is not
            // considered.
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                if ((indexStart < 0) && (q.TopicId == topicId))
                {
                    indexStart = index;
                }
                if ((indexStart >= 0) && (q.TopicId != topicId))
                {
                    indexEnd = index - 1;
                }
                if ((indexStart >= 0) && (indexEnd >= 0))
                {
                    break;
                }
                index++;
            }

            // A run that reaches the end of the list ends at the last index.
            if (indexEnd < 0)
            {
                indexEnd = this.GetSessionQuestionsCount() - 1;
            }

            if ((indexStart >= 0) && (indexEnd >= 0))
            {
                // The removal count is capped at the run length. A run from 1 to 2 has range 2, so
                // a request for 5 removes 2.
                int range = indexEnd - indexStart + 1;
                if (questionCount > range)
                {
                    questionCount = range;
                }

                this.RemoveQuestions(indexStart, indexEnd, questionCount);

            }
        }

        /// <summary>
        /// Removes a number of questions in a TestSessionPart within an intendex range pseudo-randomly
        /// </summary>
        /// <param name="indexStart">index first question to consider</param>
        /// <param name="indexEnd">index last question to consider</param>
        /// <param name="questionCount">number of questions to remove</param>
        private void RemoveQuestions(int indexStart, int indexEnd, int questionCount)
        {
            Random random = new Random();
            for (int i = 0; i < questionCount; i++)
            {
                int removeAt = random.Next(indexStart, indexEnd + 1);

                this.SessionQuestions.RemoveAt(removeAt);
                // Each removal shrinks the list, so the upper bound moves down by one to stay
                // inside the run.
                indexEnd--;
            }
        }

        /// <summary>
        /// calculate the achieved scoring for this part
        /// </summary>
        /// <returns> achieved scoring</returns>
        public int GetScoring()
        {
            int achievedScoring = 0;
            foreach (TestSessionQuestion question in this.SessionQuestions)
            {
                // IsCorrectlyAnswered must be set, for example by Evaluate, before scoring.
                // Otherwise .Value throws InvalidOperationException.
                int scoring = question.Question.GetScoring();

                // Ranged Text Question special case:
                // if the question was answered correctly, doesn't have a specified scoring but a specified rating threshold,
                // we award the full bonus to the user
                if (question.IsCorrectlyAnswered.Value && scoring == 0 && question.Question.RatingThreshold > 0)
                {
                    scoring = question.Question.GetScoringMax();
                }

                // Only non-negative scorings count, and only for correct answers. Wrong answers
                // never subtract.
                if (scoring >= 0)
                {
                    // the question gives credit
                    if (question.IsCorrectlyAnswered.Value)
                    {
                        achievedScoring = achievedScoring + scoring;
                    }
                }
            }
            return achievedScoring;
        }

        /// <summary>
        /// calculate the maximum achievable scoring for this part
        /// </summary>
        /// <returns>maximum achievable scoring</returns>
        public int GetScoringMax()
        {
            int maxScoring = 0;
            foreach (TestSessionQuestion question in this.SessionQuestions)
            {
                // The maximum sums every question's maximum, whether it was answered or not.
                maxScoring = maxScoring + question.Question.GetScoringMax();
            }
            return maxScoring;
        }

        /// <summary>
        /// calculates the number of answered questions. If the number of questions
        /// is available directly from the test (see SetAnsweredQuestionCount) it
        /// won't be calculated.
        /// </summary>
        /// <returns>number of answered questions</returns>
        public int GetAnsweredQuestionCount()
        {
            // An explicit count set through SetAnsweredQuestionCount is returned without looking
            // at the list.
            if (_answeredQuestionsCount >= 0)
            {
                return _answeredQuestionsCount;
            }

            int ret = 0;
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                if (q.State == TestSessionQuestion.QuestionState.Answered)
                {
                    ret++;
                }
            }
            return ret;
        }

        /// <summary>
        /// set the number of answered questions explicitly to a given number.
        /// 
        /// This is used to overwrite the number calculated internally - e.g. after loading
        /// a test only for completion.
        /// </summary>
        /// <param name="n">number of answered questions</param>
        public void SetAnsweredQuestionCount(int n)
        {
            _answeredQuestionsCount = n;
        }

        /// <summary>
        /// calculates the number of correctly answered questions. If the number of questions
        /// is available directly from the test (see SetCorrectQuestionCount) it
        /// won't be calculated.
        /// </summary>
        /// <returns>number of correctly answered questions</returns>
        public int GetCorrectQuestionCount()
        {
            if (_correctQuestionsCount >= 0)
            {
                return _correctQuestionsCount;
            }

            int ret = 0;
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                // .Value throws when any question has not been evaluated.
                if (q.IsCorrectlyAnswered.Value)
                {
                    ret++;
                }
            }
            return ret;
        }

        /// <summary>
        /// set the number of correctly answered questions explicitly to a given number.
        /// 
        /// This is used to overwrite the number calculated internally - e.g. after loading
        /// a test only for completion.
        /// </summary>
        /// <param name="n">number of correctly answered questions</param>
        public void SetCorrectQuestionCount(int n)
        {
            _correctQuestionsCount = n;
        }

        /// <summary>
        /// calculates the number of incorrectlly answered questions. If the number of questions
        /// is available directly from the test (see SetIncorrectQuestionCount) it
        /// won't be calculated.
        /// </summary>
        /// <returns>number of incorrectlly answered questions</returns>
        public int GetIncorrectQuestionCount()
        {
            if (_incorrectQuestionsCount >= 0)
            {
                return _incorrectQuestionsCount;
            }

            int ret = 0;
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                // Only answered questions can count as incorrect, so unanswered ones are not
                // counted here.
                if (q.State == TestSessionQuestion.QuestionState.Answered)
                {
                    if (!q.IsCorrectlyAnswered.Value)
                    {
                        ret++;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// set the number of incorrectly answered questions explicitly to a given number.
        /// 
        /// This is used to overwrite the number calculated internally - e.g. after loading
        /// a test only for completion.
        /// </summary>
        /// <param name="n">number of incorrectly answered questions</param>
        public void SetIncorrectQuestionCount(int n)
        {
            _incorrectQuestionsCount = n;
        }

        /// <summary>
        /// Evaluate all questions in this test and store result in the user entered fields.
        /// </summary>
        public void Evaluate()
        {
            // Each question is evaluated first, so the stored flag reflects its current answer.
            foreach (TestSessionQuestion q in this.SessionQuestions)
            {
                q.Question.Evaluate();
                q.IsCorrectlyAnswered = q.Question.IsAnsweredCorrectly();
            }
        }

        /// <summary>
        /// Get the test data from reader
        /// </summary>
        /// <param name="reader">reader</param>
        /// <param name="options">options</param>
        public void FromXml(System.Xml.XmlReader reader, SerializeOptions options)
        {
            // Every key is added as true, except the root, which is marked true just before the
            // final check. In practice only an exception stops the read.
            Dictionary<string, bool> stateFlags = new Dictionary<string, bool>();

            // buttom up flags
            stateFlags[XML_TAG_ROOT] = false;

            reader.MoveToContent();

            if ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != System.Xml.XmlNodeType.Element))
            {
                throw new System.ArgumentException("TestElement.FromXml: Couldn't find root tag (TestSessionPart required, read " + reader.Name + ",  NodeType:" + reader.NodeType.ToString());
            }

            string att = null;

            // Guid id;
            att = reader.GetAttribute(XML_ATT_ID);
            // A missing id keeps the id generated at construction.
            if (att != null)
            {
                try
                {
                    Id = new Guid(att);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid GUID (" + att + ")");
                }
                stateFlags[XML_ATT_ID] = true;
            }

            // double? TimeLimit
            att = reader.GetAttribute(XML_ATT_TIMELIMIT);
            // An empty or missing value resets the limit to null. It does not keep the previous
            // value.
            if ((att != null) && (att != ""))
            {
                try
                {
                    TimeLimit = Double.Parse(att, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid time limit value (" + att + ")");
                }
                stateFlags[XML_ATT_TIMELIMIT] = true;
            }
            else
            {
                TimeLimit = null;
            }

            // double? PauseTimeLimit
            att = reader.GetAttribute(XML_ATT_PAUSETIMELIMIT);
            if ((att != null) && (att != ""))
            {
                try
                {
                    PauseTimeLimit = Double.Parse(att, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause time limit value (" + att + ")");
                }
                stateFlags[XML_ATT_PAUSETIMELIMIT] = true;
            }
            else
            {
                PauseTimeLimit = null;
            }

            // DateTime? StartDate
            att = reader.GetAttribute(XML_ATT_STARTDATE);
            if ((att != null) && (att != ""))
            {
                try
                {
                    // ToXml writes the start date as a file time. Text dates are accepted as a
                    // fallback, for example "2" parses as a file time and a date string falls
                    // through to DateTime.Parse.
                    StartDate = DateTime.FromFileTime(long.Parse(att, SerializeOptions.s_SerializeCulture));
                }
                catch
                {
                    try
                    {
                        StartDate = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                    }
                    catch
                    {
                        throw new System.ArgumentException("TestSessionPart.FromXml: Invalid start date (" + att + ")");
                    }
                }
                stateFlags[XML_ATT_STARTDATE] = true;
            }
            else
            {
                StartDate = null;
            }

            // DateTime? EndDate
            att = reader.GetAttribute(XML_ATT_ENDDATE);
            if ((att != null) && (att != ""))
            {
                try
                {
                    // The end and pause dates are written as culture-formatted text, not file
                    // time, so they are parsed as text.
                    EndDate = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid end date (" + att + ")");
                }
                stateFlags[XML_ATT_ENDDATE] = true;
            }
            else
            {
                EndDate = null;
            }

            // DateTime? PauseStartDate
            att = reader.GetAttribute(XML_ATT_PAUSESTARTDATE);
            if ((att != null) && (att != ""))
            {
                try
                {
                    PauseStartDate = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause start date (" + att + ")");
                }
                stateFlags[XML_ATT_PAUSESTARTDATE] = true;
            }
            else
            {
                PauseStartDate = null;
            }

            // DateTime? PauseEndDate
            att = reader.GetAttribute(XML_ATT_PAUSEENDDATE);
            if ((att != null) && (att != ""))
            {
                try
                {
                    PauseEndDate = DateTime.Parse(att, SerializeOptions.s_SerializeCulture);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause end date (" + att + ")");
                }
                stateFlags[XML_ATT_PAUSEENDDATE] = true;
            }
            else
            {
                PauseEndDate = null;
            }

            // bool HasPause
            att = reader.GetAttribute(XML_ATT_HASPAUSE);
            // A missing hasPause, pauseIsSkipable or sortQuestionsByState keeps the current value:
            // the defaults false, true and false.
            if ((att != null) && (att != ""))
            {
                try
                {
                    HasPause = bool.Parse(att);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid has pause value (" + att + ")");
                }
                stateFlags[XML_ATT_HASPAUSE] = true;
            }

            // bool PauseIsSkipable
            att = reader.GetAttribute(XML_ATT_PAUSEISSKIPABLE);
            if ((att != null) && (att != ""))
            {
                try
                {
                    PauseIsSkipable = bool.Parse(att);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid pause skipable value (" + att + ")");
                }
                stateFlags[XML_ATT_PAUSEISSKIPABLE] = true;
            }

            // bool SortQuestionsByState
            att = reader.GetAttribute(XML_ATT_SORTQUESTIONSBYSTATE);
            if ((att != null) && (att != ""))
            {
                try
                {
                    SortQuestionsByState = bool.Parse(att);
                }
                catch
                {
                    throw new System.ArgumentException("TestSessionPart.FromXml: Invalid SortQuestionsByState value (" + att + ")");
                }
            }
            // This reads forward to the part's end tag and skips any element other than the
            // questions element.
            while ((reader.Name != XML_TAG_ROOT) || (reader.NodeType != System.Xml.XmlNodeType.EndElement))
            {
                if (reader.Name == XML_TAG_SESSIONQUESTIONS)
                {
                    if (reader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        // the remaining must be test questions...
                        if (!reader.IsEmptyElement)
                        {
                            reader.Read();
                            while ((reader.Name != XML_TAG_SESSIONQUESTIONS) || (reader.NodeType != System.Xml.XmlNodeType.EndElement))
                            {
                                // With WithoutQuestions each question is skipped one node at a
                                // time rather than parsed.
                                if (!options.WithoutQuestions)
                                {
                                    TestSessionQuestion question = TestSessionQuestion.NewFromXml(reader, options);
                                    // IndexWithinPart follows document order and continues after
                                    // any questions already in the list.
                                    question.IndexWithinPart = this.SessionQuestions.Count;
                                    this.SessionQuestions.Add(question);
                                }
                                reader.Read();
                            }
                            stateFlags[XML_TAG_SESSIONQUESTIONS] = true;
                        }
                    }
                }
                reader.Read();
            }

            // The questions count as complete only when a non-empty questions element was read and
            // WithoutContent is off. An empty or missing element gives false.
            SessionQuestionsComplete
                = stateFlags.ContainsKey(XML_TAG_SESSIONQUESTIONS) && !options.WithoutContent;

            stateFlags[XML_TAG_ROOT] = true;
            foreach (string key in stateFlags.Keys)
            {
                if (!stateFlags[key])
                {
                    throw new Exception("TestElement.FromXml: no valid content for " + key + " found.");
                }
            }
        }

        /// <summary>
        /// Write this part to xml
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        /// <param name="options">possible options</param>
        public void ToXml(System.Xml.XmlWriter writer, SerializeOptions options)
        {
            // Empty date attributes stand for null, and FromXml reads empty strings back as null.
            writer.WriteStartElement(XML_TAG_ROOT);

            // Guid id;
            writer.WriteAttributeString(XML_ATT_ID, Id.ToString());

            // double? TimeLimit
            if (TimeLimit != null)
            {
                // A time limit is written only when set. On reading, its absence resets it to
                // null.
                writer.WriteAttributeString(XML_ATT_TIMELIMIT, TimeLimit.Value.ToString(SerializeOptions.s_SerializeCulture));
            }

            // DateTime? StartDate;
            writer.WriteAttributeString(XML_ATT_STARTDATE, (StartDate != null) ? StartDate.Value.ToFileTime().ToString(SerializeOptions.s_SerializeCulture) : "");

            // DateTime? EndDate;
            writer.WriteAttributeString(XML_ATT_ENDDATE, (EndDate != null) ? EndDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");

            // DateTime? PauseStartDate;
            writer.WriteAttributeString(XML_ATT_PAUSESTARTDATE, (PauseStartDate != null) ? PauseStartDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");

            // DateTime? PauseEndDate;
            writer.WriteAttributeString(XML_ATT_PAUSEENDDATE, (PauseEndDate != null) ? PauseEndDate.Value.ToString(SerializeOptions.s_SerializeCulture) : "");

            // bool HasPause;
            writer.WriteAttributeString(XML_ATT_HASPAUSE, HasPause.ToString());

            // double? PauseTimeLimit;
            if (PauseTimeLimit != null)
            {
                writer.WriteAttributeString(XML_ATT_PAUSETIMELIMIT, PauseTimeLimit.Value.ToString(SerializeOptions.s_SerializeCulture));
            }

            // bool PauseIsSkipable;
            writer.WriteAttributeString(XML_ATT_PAUSEISSKIPABLE, PauseIsSkipable.ToString());

            // bool SortQuestionsByState
            writer.WriteAttributeString(XML_ATT_SORTQUESTIONSBYSTATE, SortQuestionsByState.ToString());

            // Without this flag the XML has no questions, so reading it back gives
            // SessionQuestionsComplete false.
            if (SerializeXMLWithTestSessionQuestions)
            {
                writer.WriteStartElement(XML_TAG_SESSIONQUESTIONS);

                foreach (TestSessionQuestion question in this.SessionQuestions)
                {
                    question.ToXml(writer, options);
                }

                writer.WriteEndElement();
            }

            // This always writes a full end tag, which the reader loop waits for.
            writer.WriteFullEndElement();
        }
    }
}
