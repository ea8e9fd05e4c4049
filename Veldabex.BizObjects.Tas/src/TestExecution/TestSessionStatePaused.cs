/*
 * The state between the parts of a session that has a pause. ContinueTest resumes with the next
 * part, or finishes the session if no part follows; entering and leaving need no work.
 */
using System;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;
using log4net;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// Summary description for TestSessionStatePaused
    /// </summary>
    public class TestSessionStatePaused : TestSessionState, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TestSessionStatePaused));

        public TestSessionStatePaused(TestSessionContext context)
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
                return TestSessionState.EState.Paused;
            }
        }

        override public bool OnEnter()
        {
            return true;
        }

        override public void OnLeave()
        {
        }

        public bool ContinueTest()
        {
            // Without a context or session there is nothing to resume, so false is returned.
            if (_context == null)
            {
                return false;
            }
            if (_context.TestSession == null)
            {
                return false;
            }

            // Example with 3 parts: at index 1 the session is set Active and moves to index 2, the
            // new part starts at question 0 with the database time as its start date, and the
            // state becomes Executing. At index 2 the state becomes Finished. Either way the
            // result is what ChangeState returns.
            if (_context.TestSession.CurrentPartIndex < _context.TestSession.Parts.Count - 1)
            {
                _context.TestSession.State = TestSession.TestSessionState.Active;
                _context.TestSession.CurrentPartIndex = _context.TestSession.CurrentPartIndex + 1;
                if (_context.TestSession.CurrentPart != null)
                {
                    _context.TestSession.CurrentPart.CurrentQuestionIndex = 0;
                    _context.TestSession.CurrentPart.StartDate = DataLayer.DatabaseTime;
                }
                return _context.ChangeState(TestSessionState.EState.Executing);
            }
            return _context.ChangeState(TestSessionState.EState.Finished);

        }
    }
}
