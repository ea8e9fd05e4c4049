/*
 * Base of the test session state machine: each state holds the shared TestSessionContext and
 * reports its EState. Create maps an EState to a fresh state object for a given context.
 * Subclasses supply StateType, OnEnter, which returns a success flag, and OnLeave.
 */
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// Summary description for TestSessionState
    /// </summary>
    public abstract class TestSessionState
    {
        /// <summary>
        /// The values are explicit numbers, so reordering the members does not change them.
        /// </summary>
        public enum EState
        {
            Preparing = 0,
            Executing = 1,
            Paused = 2,
            Finished = 3,
            CorrectionView = 4,
            UserFinishedPart = 5,
			FinishAnnounced = 6,
			GroupTestEnd = 7
		}

        protected TestSessionContext _context;

        abstract public EState StateType
        {
            get;
        }
        abstract public bool OnEnter();
        abstract public void OnLeave();

        public  TestSessionState(TestSessionContext context)
        {
            _context = context;
        }
        /// <summary>
        /// Returns null for any value outside the eight members, such as an arbitrary number cast
        /// to EState.
        /// </summary>
        static public TestSessionState Create(EState state, TestSessionContext context)
        {
            switch (state)
            {
                case EState.Preparing:
                    return new TestSessionStatePreparing(context);
                case EState.Executing:
                    return new TestSessionStateExecuting(context);
                case EState.Paused:
                    return new TestSessionStatePaused(context);
                case EState.UserFinishedPart:
                    return new TestSessionStateUserFinishedPart(context);
                case EState.Finished:
                    return new TestSessionStateFinished(context);
                case EState.CorrectionView:
                    return new TestSessionStateCorrectionView(context);
                case EState.FinishAnnounced:
                    return new TestSessionStateFinishAnnounced(context);
                case EState.GroupTestEnd:
                    return new TestSessionStateGroupTestEnd(context);
                default:
                    return null;
            }
        }

    }
}
