/*
 * Shared navigation for states that show questions: moving between the questions and parts of the
 * context's session, overview mode, a jump to the group-test end page and marking the current
 * question. Each move checks for a session and a current part and stays within bounds. At an edge
 * it returns false with no change; on success it notifies listeners with this state. Subclasses
 * decide what finishing a test or a part does.
 */
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;
using log4net;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// Summary description for TestSessionStateQuestions
    /// </summary>
    public abstract class TestSessionStateQuestions : TestSessionState
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(TestSessionStateQuestions));

        public abstract bool FinishTest(bool alertIfUnanswered, bool onlyShowFeedback);
        public abstract bool FinishTestPartByUser(bool alertIfUnanswered, bool onlyShowFeedback);

        public TestSessionStateQuestions(TestSessionContext context)
            : base(context)
        {
        }
        public bool MoveToNextQuestion()
        {

			TestSession session = _context.TestSession;

            if (session == null)
            {
                return false;
            }

			if (session.CurrentPart == null)
            {
                return false;
            }

			// Example: with 5 questions, index 4 returns false, while index 3 moves to 4.
			if (session.CurrentPart.CurrentQuestionIndex >= session.CurrentPart.GetSessionQuestionsCount() - 1)
            {
                return false;
            }

			session.CurrentPart.CurrentQuestionIndex++;

            _context.NotifyChanges(this);
            return true;
        }

        public bool MoveToPrevQuestion()
        {
			TestSession session = _context.TestSession;

            if (session == null)
            {
                return false;
            }

			if (session.CurrentPart == null)
            {
                return false;
            }

			if (session.CurrentPart.CurrentQuestionIndex <= 0)
            {
                return false;
            }

			session.CurrentPart.CurrentQuestionIndex--;

            _context.NotifyChanges(this);
            return true;
        }

        public bool MoveToNextPart()
        {
			TestSession session = _context.TestSession;

            if (session == null)
            {
                return false;
            }

			if (session.CurrentPart == null)
            {
                return false;
            }

			if (session.CurrentPartIndex >= session.Parts.Count - 1)
            {
                return false;
            }

			// A newly entered part starts at its first question.
			session.CurrentPartIndex++;

			if (session.CurrentPart != null)
			{
				session.CurrentPart.CurrentQuestionIndex = 0;
			}

			_context.NotifyChanges(this);
            return true;
        }

        public bool MoveToPrevPart()
        {
			TestSession session = _context.TestSession;

            if (session == null)
            {
                return false;
            }

			if (session.CurrentPart == null)
			{
				return false;
			}

			if (session.CurrentPartIndex <= 0)
			{
				return false;
			}

			session.CurrentPartIndex--;

			if (session.CurrentPart != null)
			{
				// Going back lands on the last question of the previous part: with 5 questions
				// that is index 4, and an empty part gives -1.
				session.CurrentPart.CurrentQuestionIndex = session.CurrentPart.GetSessionQuestionsCount() - 1;
			}

			_context.NotifyChanges(this);
            return true;
        }

        public void SetOverviewMode(bool bOverviewMode)
        {
            // Overview mode is a flag on the context, not a separate state, so the current state
            // is kept.
            _context.OverviewMode = bOverviewMode;
            _context.KeepState();
        }

		public void GroupTestEndPage()
		{
			_context.ChangeState(TestSessionState.EState.GroupTestEnd);
		}

        /// <summary>
        /// When the part has no current question loaded, the question is read from the database by
        /// its index within the part, toggled and saved back. A question already in memory is only
        /// toggled and is not saved here. Listeners are notified either way, and a question that
        /// cannot be found is logged.
        /// </summary>
        public void ToggleMark()
        {
            TestSession ts = _context.TestSession;
            TestSessionPart tsp = ts?.CurrentPart;
            TestSessionQuestion tsq = tsp?.CurrentQuestion;
            bool save = false;

            if (tsq == null && ts != null && tsp != null)
            {
                save = true;
                tsq = (_context.DataLayer as DataLayerDb).GetTestSessionQuestionByIndexWithinPart(ts.CurrentTestSession.Id, tsp.Id, tsp.CurrentQuestionIndex, SerializeOptions.NoContent);
                // The loaded question gets its index set so that it matches the part's current
                // position.
                tsq.IndexWithinPart = tsp.CurrentQuestionIndex;
            }

            if (tsq != null)
            {
                tsq.Marked = !tsq.Marked;
            }
            else
            {
                log.Error("Could not mark current question because object is missing! testsession_id=" + _context.TestSessionId);
            }
            if (tsq != null & save && ts != null && tsp != null)
            {
                (_context.DataLayer as DataLayerDb).SaveTestSessionQuestion(tsq, ts.CurrentTestSession.Id, tsp.Id, SerializeOptions.NoContent);
            }

            _context.NotifyChanges(this);
        }


    }
}
