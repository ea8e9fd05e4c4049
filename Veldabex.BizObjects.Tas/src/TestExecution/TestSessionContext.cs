using System;
using System.Collections.Specialized;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// A learner's run through a test: the test, the session, the state the player is in, and the
    /// data layer they are read from and saved to. A state change is saved with the session.
    /// </summary>
    public class TestSessionContext
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionContext));

        protected AppUser _appUser;

        private readonly DataLayer _dataLayer;
        private readonly int _userId = -1;
        private readonly Guid _testId = Guid.Empty;
        private readonly Guid _moduleId = Guid.Empty;
        private readonly Guid _eduOfferId = Guid.Empty;
        private readonly Guid _trainerId = Guid.Empty;
        private readonly Guid _trainingId = Guid.Empty;
        private readonly bool _autoCreateTestSession;
        private TestSession _testSession;
        private Test _test;
        private TestSessionState _state;
        private bool _overviewMode;
        private bool _correctionView;
        private readonly System.Collections.Generic.Dictionary<Guid, string> _notes = new System.Collections.Generic.Dictionary<Guid, string>();

        /// <summary>
        /// For a test to start: the session is looked up or made when the state Preparing is
        /// entered.
        /// </summary>
        public TestSessionContext(DataLayer dl, int userId, Guid testId, Guid moduleId, Guid eduOfferId, Guid trainerId, Guid trainingId, bool createAppUser, bool autoCreateTestSession)
        {
            _dataLayer = dl;
            _userId = userId;
            _testId = testId;
            _moduleId = moduleId;
            _eduOfferId = eduOfferId;
            _trainerId = trainerId;
            _trainingId = trainingId;
            _autoCreateTestSession = autoCreateTestSession;
            _test = dl.GetTest(testId, SerializeOptions.QuickTestInfo);
            if (createAppUser)
            {
                CreateAppUser(_test);
            }
            ChangeState(TestSessionState.EState.Preparing);
        }

        /// <summary>
        /// For a session that exists: the state follows the session's state.
        /// </summary>
        public TestSessionContext(DataLayer dl, Guid testSessionId, bool createAppUser, bool autoCreateTestSession)
        {
            _dataLayer = dl;
            _autoCreateTestSession = autoCreateTestSession;
            _testSession = dl.GetTestSession(testSessionId, SerializeOptions.Default);
            if (_testSession != null)
            {
                _userId = _testSession.UserId ?? -1;
                _testId = _testSession.TestId;
                _moduleId = _testSession.ModuleId;
                _eduOfferId = _testSession.EduOfferId;
                _trainerId = _testSession.TrainerId;
                _trainingId = _testSession.TrainingId;
                _test = dl.GetTest(_testSession, SerializeOptions.QuickTestInfo);
            }
            if (createAppUser)
            {
                CreateAppUser(_test);
            }
            _state = TestSessionState.Create(StateOf(_testSession), this);
        }

        public TestSessionContext(DataLayer dl, Guid testSessionId)
            : this(dl, testSessionId, false, false)
        {
        }

        private static TestSessionState.EState StateOf(TestSession session)
        {
            if (session == null)
            {
                return TestSessionState.EState.Preparing;
            }
            switch (session.State)
            {
                case TestSession.TestSessionState.Active:
                    return TestSessionState.EState.Executing;
                case TestSession.TestSessionState.Paused:
                    return TestSessionState.EState.Paused;
                case TestSession.TestSessionState.Finished:
                    return TestSessionState.EState.Finished;
                case TestSession.TestSessionState.UserFinishedPart:
                    return TestSessionState.EState.UserFinishedPart;
                case TestSession.TestSessionState.FinishAnnounced:
                    return TestSessionState.EState.FinishAnnounced;
                default:
                    return TestSessionState.EState.Preparing;
            }
        }

        public DataLayer DataLayer
        {
            get { return _dataLayer; }
        }

        public AppUser AppUser
        {
            get { return _appUser; }
        }

        public TestSession TestSession
        {
            get { return _testSession; }
        }

        public Test Test
        {
            get { return _test; }
        }

        /// <summary>
        /// The test's settings as the start page shows them.
        /// </summary>
        public Test TestInfo
        {
            get { return _test; }
        }

        public TestSessionState State
        {
            get { return _state; }
        }

        public int UserId
        {
            get { return _userId; }
        }

        public Guid TestId
        {
            get { return _testId; }
        }

        public Guid ModuleId
        {
            get { return _moduleId; }
        }

        public Guid EduOfferId
        {
            get { return _eduOfferId; }
        }

        public Guid TrainerId
        {
            get { return _trainerId; }
        }

        public Guid TrainingId
        {
            get { return _trainingId; }
        }

        public Guid TestSessionId
        {
            get { return _testSession != null ? _testSession.Id : Guid.Empty; }
        }

        public bool AutoCreateTestSession
        {
            get { return _autoCreateTestSession; }
        }

        /// <summary>
        /// The number of questions the learner chose per topic (topic id to number) when the test
        /// lets the learner select its parts.
        /// </summary>
        public NameValueCollection MapTopicId2Amount { get; set; }

        /// <summary>
        /// Set when the session is to be made at once rather than on the start page.
        /// </summary>
        public bool CreateTestSessionNow { get; set; }

        public bool IsGroupTest
        {
            get
            {
                if (_testSession != null)
                {
                    return _testSession.GroupTest;
                }
                return TestSessionPreparer.IsTestGroupTest(_dataLayer, _testId, _moduleId, _userId);
            }
        }

        public TestSession.TestSessionMode TestMode
        {
            get
            {
                if (_testSession != null)
                {
                    return _testSession.Mode;
                }
                if (_test == null)
                {
                    return TestSession.TestSessionMode.Undefined;
                }
                switch (_test.Mode)
                {
                    case Test.TestMode.Exam:
                        return TestSession.TestSessionMode.Exam;
                    case Test.TestMode.Poll:
                        return TestSession.TestSessionMode.Poll;
                    case Test.TestMode.Feedback:
                        return TestSession.TestSessionMode.Feedback;
                    default:
                        return TestSession.TestSessionMode.Exercise;
                }
            }
        }

        public virtual bool OverviewMode
        {
            get { return _overviewMode; }
            set { _overviewMode = value; }
        }

        public virtual bool CorrectionView
        {
            get { return _correctionView; }
            set { _correctionView = value; }
        }

        public virtual string GetQuestionNotes(Guid tsqId)
        {
            string notes;
            return _notes.TryGetValue(tsqId, out notes) ? notes : null;
        }

        public virtual void SetQuestionNotes(Guid tsqId, string notes)
        {
            _notes[tsqId] = notes;
        }

        /// <summary>
        /// Makes the user the test runs for; a context without a user of its own keeps none.
        /// </summary>
        public virtual void CreateAppUser(Test test)
        {
            if (_userId > 0)
            {
                _appUser = AppUser.Get(_userId, false);
            }
        }

        /// <summary>
        /// Asks the learner to confirm; a context without a user interface confirms.
        /// </summary>
        public virtual bool AlertMessage(string message, string title)
        {
            return true;
        }

        /// <summary>
        /// Tells the host that the session or the view changed.
        /// </summary>
        public virtual void NotifyChanges(object sender)
        {
        }

        /// <summary>
        /// Leaves the state as it is after a change of the view only.
        /// </summary>
        public void KeepState()
        {
            NotifyChanges(_state);
        }

        /// <summary>
        /// Leaves the current state and enters the new one; the session takes the matching state
        /// (and its end date when finished) and is saved. False when the new state refuses entry.
        /// </summary>
        public bool ChangeState(TestSessionState.EState newState)
        {
            TestSessionState next = TestSessionState.Create(newState, this);
            if (next == null)
            {
                return false;
            }
            if (_state != null)
            {
                _state.OnLeave();
            }
            _state = next;
            if (_testSession != null)
            {
                switch (newState)
                {
                    case TestSessionState.EState.Executing:
                        _testSession.State = TestSession.TestSessionState.Active;
                        break;
                    case TestSessionState.EState.Paused:
                        _testSession.State = TestSession.TestSessionState.Paused;
                        if (_testSession.CurrentPart != null)
                        {
                            _testSession.CurrentPart.PauseStartDate = DataLayer.DatabaseTime;
                        }
                        break;
                    case TestSessionState.EState.Finished:
                        if (_testSession.State != TestSession.TestSessionState.Finished)
                        {
                            _testSession.State = TestSession.TestSessionState.Finished;
                            _testSession.EndDate = DataLayer.DatabaseTime;
                        }
                        break;
                    case TestSessionState.EState.UserFinishedPart:
                        _testSession.State = TestSession.TestSessionState.UserFinishedPart;
                        break;
                    case TestSessionState.EState.FinishAnnounced:
                        _testSession.State = TestSession.TestSessionState.FinishAnnounced;
                        break;
                }
            }
            bool entered = _state.OnEnter();
            if (_testSession != null && newState != TestSessionState.EState.Preparing && newState != TestSessionState.EState.CorrectionView)
            {
                SaveCurrentTestSession(null, false);
            }
            NotifyChanges(_state);
            return entered;
        }

        /// <summary>
        /// Looks up the learner's open session of the test; true when one was found.
        /// </summary>
        public bool RetrieveOpenTestSession()
        {
            Guid id = TestSessionPreparer.FindActiveTestSessionByUser(_dataLayer, _userId, _testId, _moduleId, _trainingId, _trainerId);
            if (id == Guid.Empty)
            {
                return false;
            }
            _testSession = _dataLayer.GetTestSession(id, SerializeOptions.Default);
            return _testSession != null;
        }

        /// <summary>
        /// Makes a new session of the test and saves it; false when none could be made.
        /// </summary>
        public bool CreateTestSessionFromTest()
        {
            Test test;
            TestSession session = TestSessionPreparer.CreateTestSession(_dataLayer, _userId, _testId, _moduleId, _eduOfferId, _trainerId, _trainingId, out test, MapTopicId2Amount);
            if (session == null)
            {
                return false;
            }
            _test = test;
            _testSession = session;
            _dataLayer.SaveTestSession(session, SerializeOptions.NoContent);
            return true;
        }

        /// <summary>
        /// Saves the session; with evaluate, the question is judged first. The database keeps the
        /// question in a row of its own, so only that row is written there.
        /// </summary>
        public void SaveCurrentTestSession(TestSessionQuestion currentQuestion, bool evaluate)
        {
            if (_testSession == null)
            {
                return;
            }
            if (currentQuestion != null && evaluate && currentQuestion.Question != null)
            {
                currentQuestion.Question.Evaluate();
                currentQuestion.IsCorrectlyAnswered = currentQuestion.Question.IsAnsweredCorrectly();
                if (currentQuestion.Question.GetAnswerCount() > 0)
                {
                    currentQuestion.State = TestSessionQuestion.QuestionState.Answered;
                }
            }
            DataLayerDb db = _dataLayer as DataLayerDb;
            if (db != null && currentQuestion != null && _testSession.CurrentPart != null)
            {
                _dataLayer.SaveTestSession(_testSession, SerializeOptions.NoQuestions);
                db.SaveTestSessionQuestion(currentQuestion, _testSession.Id, _testSession.CurrentPart.Id, SerializeOptions.NoContent);
            }
            else
            {
                _dataLayer.SaveTestSession(_testSession, db != null ? SerializeOptions.NoQuestions : SerializeOptions.Default);
            }
        }
    }
}
