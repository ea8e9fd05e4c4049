/*
 * The state after a session ends. It exposes the session's result-printing, certificate and
 * revision flags for display and offers the move into correction view. MoveToCorrectionView
 * rewinds to the first part and its first question, turns overview mode off and correction view on
 * in the context, then changes to the CorrectionView state.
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
    /// Summary description for TestSessionStateFinished
    /// </summary>
    public class TestSessionStateFinished:TestSessionState, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TestSessionStateFinished));

        public TestSessionStateFinished(TestSessionContext context)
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
                return TestSessionState.EState.Finished;
            }
        }

        override public bool OnEnter()
        {
            return true;
        }

        override public void OnLeave()
        {
        }

        public void MoveToCorrectionView()
        {
            // Rewinding happens before the state change, so the review starts at part 0, question
            // 0.
            _context.TestSession.CurrentPartIndex = 0;
            if (_context.TestSession.CurrentPart != null)
            {
                _context.TestSession.CurrentPart.CurrentQuestionIndex = 0;
            }
            _context.OverviewMode = false;
            _context.CorrectionView = true;
            _context.ChangeState(TestSessionState.EState.CorrectionView);
        }

        public bool EnableResultPrinting
        {
            get
            {
                return _context.TestSession.EnableResultPrinting;
            }
        }

        public Test.EnumPrintResultDetails PrintResultDetails
        {
            get
            {
                return _context.TestSession.PrintResultDetails;
            }
        }

        public bool PrintCertificate
        {
            get
            {
                return _context.TestSession.PrintCertificate;
            }
        }

        /// <summary>
        /// Tells whether a review is offered, read from the session's ShowRevision, not from the
        /// context's CorrectionView flag.
        /// </summary>
        public bool CorrectionView
        {
            get
            {
                return _context.TestSession.ShowRevision;
            }
        }
    }
}
