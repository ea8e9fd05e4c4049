/*
 * Models the FinishAnnounced state of a test session. Entering it always succeeds, and leaving it
 * or disposing it does nothing, so the state only marks the session for TestSessionContext.
 */
using System;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// The end of the test has been announced.
    /// </summary>
    public class TestSessionStateFinishAnnounced : TestSessionState, IDisposable
    {
        public TestSessionStateFinishAnnounced(TestSessionContext context)
            : base(context)
        {
        }

        public void Dispose()
        {
        }

        override public TestSessionState.EState StateType
        {
            get { return TestSessionState.EState.FinishAnnounced; }
        }

        /// <summary>
        /// ChangeState returns this result as whether the state was entered, so entering this state
        /// never reports a refusal.
        /// </summary>
        override public bool OnEnter()
        {
            return true;
        }

        override public void OnLeave()
        {
        }
    }
}
