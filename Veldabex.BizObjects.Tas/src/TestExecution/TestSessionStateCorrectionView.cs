/*
 * The state for reviewing a finished session's answers; it reuses question navigation from
 * TestSessionStateQuestions. Finishing leaves the review: it clears the context's CorrectionView
 * flag, moves to Finished and returns false. Finishing a part by the user does nothing and returns
 * true, and entering and leaving need no work.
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
    /// Summary description for TestSessionStateCorrectionView
    /// </summary>
    public class TestSessionStateCorrectionView : TestSessionStateQuestions, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TestSessionStateCorrectionView));


        public TestSessionStateCorrectionView(TestSessionContext context)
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
                return TestSessionState.EState.CorrectionView;
            }
        }

        override public bool OnEnter()
        {
            return true;
        }

        override public void OnLeave()
        {
        }

        public override bool FinishTest(bool alertIfUnanswered, bool onlyShowFeedback)
        {
            // The flag is cleared before the change, so the context no longer reports correction
            // view once the Finished state is active.
            _context.CorrectionView = false;
            _context.ChangeState(TestSessionState.EState.Finished);
            return false;
        }
        public override bool FinishTestPartByUser(bool alertIfUnanswered, bool onlyShowFeedback)
        {
            return true;
        }
    }
}
