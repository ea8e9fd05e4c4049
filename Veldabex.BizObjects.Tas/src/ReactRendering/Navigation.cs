/*
 * Turns a test session's state and mode into localized button and confirmation labels by looking
 * up fixed resource keys through the AppUser given to the constructor. Each public method picks
 * one key from the mode, and for the confirmation texts also from whether the current part is the
 * last one, then resolves it through NavigationResourceString. The mode switches throw a generic
 * Exception for any mode they do not list. StartTestText instead falls back to the exam key, and
 * returns an empty string when the state is neither preparing nor paused. Construction is the only
 * call that has to come first.
 */
using System;
using Veldabex.BizObjects.Tas.TestExecution;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
    public class Navigation
    {
        #region Members

        /// <summary>
        /// Supplies the ResourceString lookup behind every label; it is assigned once, in the
        /// constructor.
        /// </summary>
        private AppUser _user;
        private int _navigationLanguageId;

        #endregion Members

        #region Construction

        /// <summary>
        /// Every label method goes through this one lookup, so the text returned depends entirely
        /// on the resource table of the user passed in.
        /// </summary>
        protected string NavigationResourceString(string name_resource_id)
        {
            return _user.ResourceString(name_resource_id);
        }

        public Navigation(AppUser user, int navigationLanguageId)
        {
            _user = user;
            _navigationLanguageId = navigationLanguageId;
        }

        #endregion

        /// <summary>
        /// Only the Preparing and Paused states produce a label; any other state falls through to
        /// the empty string at the end.
        /// </summary>
        public string StartTestText(TestSessionContext context)
        {
            if (context.State.StateType == TestSessionState.EState.Preparing)
            {
                if (context.TestInfo.Mode == Test.TestMode.Exercise)
                {
                    return NavigationResourceString("TasWebPlayer.StartExercise");
                }
                else if (context.TestInfo.Mode == Test.TestMode.Poll)
                {
                    return NavigationResourceString("TasWebPlayer.StartPoll");
                }
                else if (context.TestInfo.Mode == Test.TestMode.Feedback)
                {
                    return NavigationResourceString("TasWebPlayer.StartFeedback");
                }
                else
                {
                    // Exam, and any mode not matched above, gets the generic start label.
                    return NavigationResourceString("TasWebPlayer.StartTest");
                }
            }
            else if (context.State.StateType == TestSessionState.EState.Paused)
            {
                // A paused session gets the continue label whatever its mode.
                return NavigationResourceString("TasWebPlayer.ContinueTest");
            }

            // Callers receive an empty string, not null, when no start or continue button applies.
            return "";
        }

        /// <summary>
        /// Each of the four modes has its own end key; any other enum value throws.
        /// </summary>
        public string FinishTestText(Test.TestMode mode)
        {
            switch (mode)
            {
                case Test.TestMode.Exam:
                    return NavigationResourceString("TasWebPlayer.EndTest");
                case Test.TestMode.Exercise:
                    return NavigationResourceString("TasWebPlayer.EndExercise");
                case Test.TestMode.Poll:
                    return NavigationResourceString("TasWebPlayer.EndPoll");
                case Test.TestMode.Feedback:
                    return NavigationResourceString("TasWebPlayer.EndFeedback");
                default:
                    throw new Exception("Wrong test mode.");
            }
        }

        /// <summary>
        /// The part-end label splits the modes into two pairs: Exam and Exercise share the
        /// test-part key, and Poll and Feedback share the poll-part key.
        /// </summary>
        public string FinishTestPartText(Test.TestMode mode)
        {
            switch (mode)
            {
                case Test.TestMode.Exam:
                case Test.TestMode.Exercise:
                    return NavigationResourceString("TasWebPlayer.EndTestPart");
                case Test.TestMode.Poll:
                case Test.TestMode.Feedback:
                    return NavigationResourceString("TasWebPlayer.EndPollPart");
                default:
                    throw new Exception("Wrong test mode.");
            }
        }

        public string CloseTestText(Test.TestMode mode)
        {
            switch (mode)
            {
                case Test.TestMode.Exam:
                    return NavigationResourceString("TasWebPlayer.CloseTest");
                case Test.TestMode.Exercise:
                    return NavigationResourceString("TasWebPlayer.CloseExercise");
                case Test.TestMode.Poll:
                    return NavigationResourceString("TasWebPlayer.ClosePoll");
                case Test.TestMode.Feedback:
                    return NavigationResourceString("TasWebPlayer.CloseFeedback");
                default:
                    throw new Exception("Wrong test mode.");
            }
        }

        /// <summary>
        /// For Exam and Exercise, isLastPart chooses between the part confirmation (false) and the
        /// whole-test confirmation (true). Poll and Feedback ignore isLastPart and always get a
        /// single confirmation.
        /// </summary>
        public string EndTestConfirmationText(Test.TestMode mode, bool isLastPart)
        {
            switch (mode)
            {
                case Test.TestMode.Exam:
                    if (!isLastPart)
                    {
                        return NavigationResourceString("TasWebPlayer.EndTestPartConfirmation");
                    }
                    else
                    {
                        return NavigationResourceString("TasWebPlayer.EndTestConfirmation");
                    }
                case Test.TestMode.Exercise:
                    if (!isLastPart)
                    {
                        return NavigationResourceString("TasWebPlayer.EndExercisePartConfirmation");
                    }
                    else
                    {
                        return NavigationResourceString("TasWebPlayer.EndExerciseConfirmation");
                    }
                case Test.TestMode.Poll:
                    return NavigationResourceString("TasWebPlayer.EndPollConfirmation");
                case Test.TestMode.Feedback:
                    return NavigationResourceString("TasWebPlayer.EndFeedbackConfirmation");
                default:
                    throw new Exception("Wrong test mode.");
            }
        }
        /// <summary>
        /// Uses the same branching as EndTestConfirmationText, but with the separate EndComplete
        /// keys. For example, Exercise with isLastPart false resolves
        /// EndCompleteExercisePartConfirmation.
        /// </summary>
        public string EndCompleteTestConfirmationText(Test.TestMode mode, bool isLastPart)
        {
            switch (mode)
            {
                case Test.TestMode.Exam:
                    if (!isLastPart)
                    {
                        return NavigationResourceString("TasWebPlayer.EndCompleteTestPartConfirmation");
                    }
                    else
                    {
                        return NavigationResourceString("TasWebPlayer.EndCompleteTestConfirmation");
                    }
                case Test.TestMode.Exercise:
                    if (!isLastPart)
                    {
                        return NavigationResourceString("TasWebPlayer.EndCompleteExercisePartConfirmation");
                    }
                    else
                    {
                        return NavigationResourceString("TasWebPlayer.EndCompleteExerciseConfirmation");
                    }
                case Test.TestMode.Poll:
                    return NavigationResourceString("TasWebPlayer.EndCompletePollConfirmation");
                case Test.TestMode.Feedback:
                    return NavigationResourceString("TasWebPlayer.EndCompleteFeedbackConfirmation");
                default:
                    throw new Exception("Wrong test mode.");
            }
        }
    }
}
