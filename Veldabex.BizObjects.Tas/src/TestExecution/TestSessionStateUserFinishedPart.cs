/*
 * Models the UserFinishedPart state of a test session. OnEnter always returns true, and OnLeave
 * and Dispose have empty bodies, so the state only records the step through TestSessionContext.
 */
using System;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// The learner has finished the current part by hand.
    /// </summary>
    public class TestSessionStateUserFinishedPart : TestSessionState, IDisposable
    {
        public TestSessionStateUserFinishedPart(TestSessionContext context)
            : base(context)
        {
        }

        public void Dispose()
        {
        }

        override public TestSessionState.EState StateType
        {
            get { return TestSessionState.EState.UserFinishedPart; }
        }

        /// <summary>
        /// ChangeState passes this result back to its caller, so entering this state is always
        /// reported as successful.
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
