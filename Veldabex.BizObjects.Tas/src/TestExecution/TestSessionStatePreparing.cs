/*
 * The state before a session starts. OnEnter makes sure a session exists: it first tries to
 * retrieve an open one, and only if that fails and auto-creation is on does it create one
 * synchronously. CreateTestSessionAsync instead returns a TestSessionPreparer for the caller to
 * run. StartTest stamps the start times and moves to Executing, or to Finished when there is no
 * current question.
 */
using System;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// Summary description for TestSessionStatePreparing
    /// </summary>
    public class TestSessionStatePreparing : TestSessionState, IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestSessionStatePreparing));

        public TestSessionStatePreparing(TestSessionContext context)
            : base(context)
        {
        }
        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        override public TestSessionState.EState StateType
        {
            get
            {
                return TestSessionState.EState.Preparing;
            }
        }

        override public bool OnEnter()
        {
            if (_context.TestSession == null)
            {
                // With auto-creation off and no open session, OnEnter still returns true and the
                // session stays null; StartTest can create one later.
                if (!_context.RetrieveOpenTestSession() || _context.TestSession == null)
                {
                    if (_context.AutoCreateTestSession)
                    {
                        if (!CreateTestSessionSync())
                        {
                            return false;
                        }
                    }
                }
                // Listeners are notified after the lookup or creation, but not when creation
                // fails.
                _context.NotifyChanges(this);
            }
            return true;
        }

        override public void OnLeave()
        {
        }

        public bool CreateTestSessionSync()
        {
            if (!_context.CreateTestSessionFromTest() || _context.TestSession == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The returned preparer has not run yet; its constructor only copies the context's ids,
        /// user and topic map, so the caller must call Run.
        /// </summary>
        public TestSessionPreparer CreateTestSessionAsync(bool tryGetOpenTS)
        {
            return new TestSessionPreparer(_context.TestId, _context.ModuleId, _context.EduOfferId, _context.TrainerId, _context.TrainingId, _context.UserId, tryGetOpenTS, _context.MapTopicId2Amount);

        }

        virtual public bool StartTest()
        {
            if (_context == null)
            {
                return false;
            }

            TestSession ts = _context.TestSession;

            if (ts == null)
            {
                if (CreateTestSessionSync())
                {
                    ts = _context.TestSession;
                }
            }
            if (ts == null)
            {
                return false;
            }

			// While the group test is still Waiting, StartTest returns true without stamping dates
			// or changing state, so the session stays in Preparing.
			if (_context.IsGroupTest)
			{
				if ((_context.DataLayer as DataLayerDb).GetGroupTestState(_context.TestId, _context.ModuleId) == TestSession.TestSessionState.Waiting)
				{
					return true;
				}
			}

            ts.StartDate = DataLayer.DatabaseTime;
			// A missing current part or a negative question index sends the session straight to
			// Finished, without stamping a part start.
			if (ts.CurrentPart == null || ts.CurrentPart.CurrentQuestionIndex < 0)
			{
				return _context.ChangeState(TestSessionState.EState.Finished);
			}
			ts.CurrentPart.StartDate = DataLayer.DatabaseTime;

            return _context.ChangeState(TestSessionState.EState.Executing);
        }

        /// <summary>
        /// Once a session exists, its topic-selection flag decides; before that, the test's
        /// part-selection flag is used.
        /// </summary>
        public bool TopicSelectionEnabled
        {
            get
            {
                if (_context != null)
                {
                    if (_context.TestSession != null)
                    {
                        return _context.TestSession.EnableTopicSelection;
                    }
                    if (_context.Test != null)
                    {
                        return _context.Test.EnableTestPartSelection;
                    }
                }
                return false;
            }
        }
    }
}
