/*
 * Moves the clock of an active, non-group test session forward so that time already elapsed is
 * charged against its limits. The session is loaded through a new TestSessionContext on the
 * database data layer. The method takes the seconds since the current part's start, deducts them
 * from the session and part time limits, sets the part start to the database time and saves the
 * session. For example, a part started 150 seconds ago with a session limit of 600 is left with
 * 450.
 */
using log4net;
using System;
using System.Reflection;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
    public class TestAnalytics
    {
        #region Member
        /// <summary>
        /// The logger is keyed to the declaring type, TestAnalytics.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion
        /// <summary>
        /// For an active test session, moves the start date of the current part to the current database time
        /// and removes the elapsed time from the time limits of the test session and the current part.
        /// </summary>
        /// <param name="testSessionId">ID of the test session.</param>
        public void TouchTestSession(Guid testSessionId)
        {
            // Each call builds its own database data layer and context, so no state is kept
            // between calls.
            var testContext = new TestSessionContext(new DataLayerDb(), testSessionId);

            if (testContext.TestSession == null)
            {
                // A session that fails to load is logged and the method returns without throwing.
                Log.ErrorFormat("No TestSession loaded via TestSessionContext for test session ID: '{0}'", testSessionId);
                return;
            }

            // Group tests are skipped entirely.
            if (!testContext.TestSession.GroupTest)
            {
                TestSession testSession = testContext.TestSession;

                if (testSession.State == TestSession.TestSessionState.Active && testSession.CurrentPart != null)
                {
                    DateTime endDate = DataLayer.DatabaseTime;
                    // The cast requires the current part to have a start date. The elapsed time is
                    // a fractional number of seconds between the stored start and the database
                    // clock.
                    var timeDiff = (endDate - (DateTime)testSession.CurrentPart.StartDate).TotalSeconds;
                    // Resetting the start to the same moment that was just measured means a later
                    // call deducts only the time since this one, so no time is charged twice.
                    testSession.CurrentPart.StartDate = endDate;

                    // A null limit is left null; only the limits that are set are reduced.
                    if (testSession.TimeLimit != null)
                    {
                        testSession.TimeLimit -= timeDiff;
                    }

                    if (testSession.CurrentPart.TimeLimit != null)
                    {
                        testSession.CurrentPart.TimeLimit -= timeDiff;
                    }

                    TestSessionQuestion currentQuestion = testSession.CurrentPart.CurrentQuestion;

                    if (currentQuestion != null)
                    {
                        if (currentQuestion.IndexWithinPart == null)
                        {
                            // A current question without an index gets the part's current question
                            // index before it is saved.
                            currentQuestion.IndexWithinPart = testSession.CurrentPart.CurrentQuestionIndex;
                        }
                    }

                    testContext.SaveCurrentTestSession(currentQuestion, false);
                }
            }
        }

    }
}
