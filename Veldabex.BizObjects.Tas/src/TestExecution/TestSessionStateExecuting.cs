/*
 * The state in which the user answers questions. FinishTest and FinishTestPartByUser begin the
 * same way: when asked, they confirm with the user if the current part still has unanswered
 * questions, and with onlyShowFeedback they only notify listeners and return false. After that,
 * FinishTest ends the test on the last part, pauses on a part that has a pause, or otherwise moves
 * straight to the next part's first question. FinishTestPartByUser instead changes to
 * UserFinishedPart. QuestionMark and QuestionNotes use the _tsq question and give false and an
 * empty string when it is null.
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
    /// Summary description for TestSessionStateExecuting
    /// </summary>
    public class TestSessionStateExecuting : TestSessionStateQuestions, IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TestSessionStateExecuting));

        private TestSessionQuestion _tsq = null;

        public TestSessionStateExecuting(TestSessionContext context)
            : base(context)
        {
        }

        public bool QuestionMark 
        {
            get
            {
                if (_tsq == null)
                {
                    return false;
                }
                return _tsq.Marked;
            }
            set
            {
                if (_tsq != null)
                {
                    _tsq.Marked = value;
                }
            }
        }

        public string QuestionNotes
        {
            get
            {
                if (_tsq == null)
                {
                    return string.Empty;
                }
                return _tsq.Notes;
            }
            set
            {
                if (_tsq != null)
                {
                    _tsq.Notes = value;
                }
            }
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
                return TestSessionState.EState.Executing;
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
            TestSession session = _context.TestSession;

            // Counts unanswered questions in the current part only: 10 questions with 8 answered
            // gives 2, so the user is asked to confirm. The confirmation text names the end of the
            // test on the last part and the end of the part otherwise.
            if (alertIfUnanswered && session.CurrentPart.SessionQuestions.Count - session.CurrentPart.GetAnsweredQuestionCount() > 0)
            {
                string strReallyFinish = "";

                if (session.CurrentPartIndex == session.Parts.Count - 1)
                {
                    strReallyFinish = _context.AppUser.ResourceString("TasWebPlayer.EndTestConfirmation");
                }
                else
                {
                    strReallyFinish = _context.AppUser.ResourceString("TasWebPlayer.EndTestPartConfirmation");
                }

                // A declined alert returns false and leaves the state and part index unchanged.
                if (!_context.AlertMessage(strReallyFinish, _context.AppUser.ResourceString("TasWebPlayer.EndTestWarning")))
                {
                    return false;
                }
            }

            // In feedback-only mode, listeners get a null notification and nothing moves.
            if (onlyShowFeedback)
            {
                _context.NotifyChanges(null);
                return false;
            }

            // Example with 3 parts: index 2 goes to Finished; index 0 with a pause goes to Paused,
            // whose ContinueTest advances the index; index 0 without a pause becomes 1 here, at
            // question 0, and the state stays Executing.
            if (session.CurrentPartIndex == session.Parts.Count - 1)
            {
                _context.ChangeState(TestSessionState.EState.Finished);
            }
            else if (session.CurrentPart != null && session.CurrentPart.HasPause)
            {
                _context.ChangeState(TestSessionState.EState.Paused);
            }
            else
            {
                session.CurrentPartIndex++;

                if (session.CurrentPart != null)
                {
                    session.CurrentPart.CurrentQuestionIndex = 0;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike FinishTest, this leaves the part index unchanged; after the same confirmation and
        /// feedback checks, only the state changes to UserFinishedPart.
        /// </summary>
        public override bool FinishTestPartByUser(bool alertIfUnanswered, bool onlyShowFeedback)
        {
            TestSession session = _context.TestSession;

            if (alertIfUnanswered && session.CurrentPart.SessionQuestions.Count - session.CurrentPart.GetAnsweredQuestionCount() > 0)
            {
                string strReallyFinish = "";

                if (session.CurrentPartIndex == session.Parts.Count - 1)
                {
                    strReallyFinish = _context.AppUser.ResourceString("TasWebPlayer.EndTestConfirmation");
                }
                else
                {
                    strReallyFinish = _context.AppUser.ResourceString("TasWebPlayer.EndTestPartConfirmation");
                }

                if (!_context.AlertMessage(strReallyFinish, _context.AppUser.ResourceString("TasWebPlayer.EndTestWarning")))
                {
                    return false;
                }
            }

            if (onlyShowFeedback)
            {
                _context.NotifyChanges(null);
                return false;
            }

            _context.ChangeState(TestSessionState.EState.UserFinishedPart);

            return true;
        }
    }
}
