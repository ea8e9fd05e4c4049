using System;

namespace Veldabex.BizObjects.Tas.TestExecution
{
    /// <summary>
    /// The page a group test's learner sees after leaving the questions, until the group test
    /// ends.
    /// </summary>
    public class TestSessionStateGroupTestEnd : TestSessionState, IDisposable
    {
        public TestSessionStateGroupTestEnd(TestSessionContext context)
            : base(context)
        {
        }

        public void Dispose()
        {
        }

        override public TestSessionState.EState StateType
        {
            get { return TestSessionState.EState.GroupTestEnd; }
        }

        override public bool OnEnter()
        {
            return true;
        }

        override public void OnLeave()
        {
        }
    }
}
