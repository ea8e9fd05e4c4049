/*
 * Saves a test as a long-running operation and reports progress through the caller's feedback
 * delegate, which is passed into the save options. After saving, it logs an update or a creation
 * with the elapsed milliseconds. It then sends a final 100 report to the feedback.
 */
using System;
using Veldabex.Core.Enums;


namespace Veldabex.BizObjects.Tas.Tests
{
    /**
     * Long running operation saving a test and reporting its progress
     */
    public class TestSavingProgress : WELRODOR.Utils.LongTermOperationBase
    {
        private Test _test = null;
        private AppUser _appUser = null;

        public TestSavingProgress(Test test, AppUser appUser)
        {
            _test = test;
            _appUser = appUser;
        }

        /// <summary>
        /// Save the test, log the action and report the progress to the given feedback
        /// </summary>
        public override void Run(WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
        {
            SerializeOptions options = new SerializeOptions();
            options.OnProgress = feedback;

            // Taken before Save so the logged duration covers the save.
            DateTime startTime = DateTime.Now;
            _test.Save(options, _appUser);
            // A non-null Modified after saving is logged as an update; otherwise it is logged as a
            // creation.
            if (_test.Modified != null)
            {
                _appUser.LogAction(EnumAction.TestUpdated, string.Format("Name={0}", _test.Title), Convert.ToInt32(DateTime.Now.Subtract(startTime).TotalMilliseconds), _test.Id);
            }
            else
            {
                _appUser.LogAction(EnumAction.TestCreated, string.Format("Name={0}", _test.Title), Convert.ToInt32(DateTime.Now.Subtract(startTime).TotalMilliseconds), _test.Id);
            }


            // The feedback is optional, and the final 100 report comes only after logging.
            if (feedback != null)
            {
                feedback(this, true, 100, null, true);
            }
        }
    }
}
