/*
 * Builds the localized text or HTML that the player shows before a test starts or between test
 * parts. StartText picks one message from the session context: with no session yet it decides by
 * test contents and mode, and with a session it decides by session state. The helpers fill
 * resource strings, or the test's own start-page text, by replacing placeholder tokens with
 * question counts, time limits in minutes, topics and trial numbers. RemoveUnusedPH then strips
 * any token from PLACEHOLDERS that is still present. Rendering the normal start page also creates
 * a test session through TestSessionPreparer, and a static DataLayerDb shared by all calls
 * supplies categories and execution counts.
 */
namespace Veldabex.BizObjects.Tas.ReactRendering {
    public class TestStart {
        public static string StartText(Veldabex.BizObjects.Tas.TestExecution.TestSessionContext executionContext) {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            // No session exists yet, so the branch order decides the message: an empty test first,
            // then loading, then group test, then test-part selection, then poll, feedback and the
            // normal start page.
            if (executionContext.TestSession == null) {
                // Example: a loaded test with zero questions shows the no-questions message even
                // when CreateTestSessionNow is also set.
                if ((object)executionContext.Test != null && executionContext.Test.GetQuestionCount() == 0) {
                    text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.NoQuestionsErrorMessage"));
                } else if (executionContext.CreateTestSessionNow) {
                    text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.LoadMessage"));
                } else if (executionContext.IsGroupTest) {
                    text.Append(CreateGroupTestHtml(executionContext));
                } else if (executionContext.Test.EnableTestPartSelection) {
                    text.Append(CreateTopicSelectionHtml(executionContext));
                } else if (executionContext.TestMode == Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionMode.Poll) {
                    // Poll passes no training or trainer ids, so a custom start page for a poll is
                    // rendered without training info.
                    text.Append(CreatePollHtml(executionContext.Test, DataLayer, (object)executionContext.AppUser as AppUser, default(System.Nullable<System.Guid>), default(System.Nullable<System.Guid>)));
                } else if (executionContext.TestMode == Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionMode.Feedback) {
                    // Both ids are built from non-nullable values, so they always have values
                    // here. A custom feedback start page therefore always goes through
                    // RenderTrainingInfo.
                    text.Append(CreateFeedbackHtml(executionContext.Test, DataLayer, (object)executionContext.AppUser as AppUser, new System.Nullable<System.Guid>(executionContext.TrainingId), new System.Nullable<System.Guid>(executionContext.TrainerId)));
                } else {
                    text.Append(CreateNormalTestHtml(executionContext, (Veldabex.BizObjects.Tas.DataLayers.DataLayer)DataLayer));
                }
            } else {
                // Once a session exists, only its state decides the text, whatever the test mode.
                switch (executionContext.TestSession.State) {
                case Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.Ready:
                    // A Ready session that is not a group test appends nothing, so StartText
                    // returns an empty string.
                    if (executionContext.TestSession.GroupTest) {
                        text.Append(CreateGroupTestHtml(executionContext));
                    }
                    break;
                case Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.Paused:
                    text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.PauseBreak"));
                    if (executionContext.TestSession.CurrentPart != null) {
                        if (executionContext.TestSession.CurrentPart.PauseTimeLimit.HasValue) {
                            // The pause countdown appears only when the current part has a
                            // positive pause limit and the session is not a group test. The inline
                            // script fills the span on the client and relies on a formatSeconds
                            // function and a timeLimit variable defined by the page.
                            if (executionContext.TestSession.CurrentPart.PauseTimeLimit.Value > 0d && !executionContext.TestSession.GroupTest) {
                                text.Append("<br /><br />" + executionContext.AppUser.ResourceString("TasWebPlayer.PauseTextBeforeTimeLimit") + "&nbsp; <span id='timeLimit'></span> &nbsp;" + executionContext.AppUser.ResourceString("TasWebPlayer.PauseTextAfterTimeLimit"));
                                text.Append("<script>document.getElementById('timeLimit').innerHTML = formatSeconds(timeLimit);</script>");
                            }
                        }
                    }
                    break;
                case Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.UserFinishedPart:
                    if (executionContext.TestSession.CurrentPart != null) {
                        // The part index is compared with Count - 1, so it is zero-based. Example:
                        // with 3 parts, index 2 gets the last-part message and indexes 0 and 1 get
                        // the ordinary one. Without a current part nothing is appended.
                        if (executionContext.TestSession.CurrentPartIndex == executionContext.TestSession.Parts.Count - 1) {
                            text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.UserFinishedLastPartBreak"));
                        } else {
                            text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.UserFinishedPartBreak"));
                        }
                    }
                    break;
                case Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.FinishAnnounced:
                    text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.FinishAnnounced"));
                    break;
                case Veldabex.BizObjects.Tas.Tests.TestSession.TestSessionState.Finished:
                    text.Append(executionContext.AppUser.ResourceString("TasWebPlayer.NoQuestionsErrorMessage"));
                    break;
                default:
                    // Any state not listed above, such as one during question answering, is
                    // rejected here.
                    throw new System.Exception("Incorrect session state for splash");
                }
            }
            return text.ToString();
        }
        private static string CreateNormalTestHtml(Veldabex.BizObjects.Tas.TestExecution.TestSessionContext executionContext, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl) {
            // Replaces a null start text with an empty string on the shared Test object itself, so
            // later readers see "" and not null.
            if (executionContext.Test.StartPageText == null) {
                executionContext.Test.StartPageText = "";
            }
            // Takes the custom start page whenever UseStandardStartPageText is false, including
            // when StartPageText is empty.
            if ((object)executionContext.Test != null && !executionContext.Test.UseStandardStartPageText) {
                return CreateNormalTestSpecialHtml(executionContext.Test, dl, executionContext.AppUser, new System.Nullable<System.Guid>(executionContext.TrainingId), new System.Nullable<System.Guid>(executionContext.TrainerId));
            }
            Veldabex.BizObjects.Tas.Tests.Test test;
            // The counts and time limits below come from this newly prepared session's parts, not
            // from the test definition.
            Veldabex.BizObjects.Tas.Tests.TestSession session = Veldabex.BizObjects.Tas.TestExecution.TestSessionPreparer.CreateTestSession(dl, executionContext.AppUser.UserId, executionContext.TestId, executionContext.ModuleId, executionContext.EduOfferId, executionContext.TrainerId, executionContext.TrainingId, out test, null);
            string readyMessage = executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessage");
            string questionCountPlaceholder = "{questionCount}";
            string message;
            bool noTimeLimit;
            int count = session.GetQuestionCount();
            string withQuestionCount = readyMessage.Replace(questionCountPlaceholder, count.ToString());
            string numberOfQuestionsPlaceholder = "[number of questions]";
            count = session.GetQuestionCount();
            // The resource may use either placeholder style, so both are filled with the same
            // session question count.
            message = withQuestionCount.Replace(numberOfQuestionsPlaceholder, count.ToString());
            noTimeLimit = true;
            // A single part with a time limit is enough to switch off the no-limit text.
            foreach (Veldabex.BizObjects.Tas.Tests.TestSessionPart sessionPart in session.Parts) {
                if (sessionPart.TimeLimit.HasValue) {
                    noTimeLimit = false;
                }
            }
            if (noTimeLimit) {
                message = message.Replace("{timeLimit}", executionContext.AppUser.ResourceString("TasWebPlayer.NoTimeLimit"));
            } else if (session.Parts.Count == 1) {
                // Seconds are divided by 60d into minutes and formatted in the current culture.
                // For example 1800 gives "30" and 90 gives "1.5".
                message = message.Replace("{timeLimit}", executionContext.AppUser.ResourceString("TasWebPlayer.TimeLimit").Replace("{minutes}", (session.Parts[0].TimeLimit.Value / 60d).ToString()));
            } else {
                string testpartsMessage = executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessageTestparts");
                string testpartsPlaceholder = "{testparts}";
                count = session.Parts.Count;
                // Example: with 2 parts, the first limited to 600 seconds and the second without a
                // limit, the header gets "2". Then the timed line for part 1 with "10" and the
                // no-limit line for part 2 are appended, numbered from 1.
                string partsText = testpartsMessage.Replace(testpartsPlaceholder, count.ToString());
                int partIndex = 0;
                foreach (Veldabex.BizObjects.Tas.Tests.TestSessionPart part in session.Parts) {
                    partIndex++;
                    if (part.TimeLimit.HasValue) {
                        partsText += executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessageTestpartTimeLimit").Replace("{testpart}", partIndex.ToString()).Replace("{minutes}", (part.TimeLimit.Value / 60d).ToString());
                    } else {
                        partsText += executionContext.AppUser.ResourceString("TasWebPlayer.ReadyMessageTestpartNoTimeLimit").Replace("{testpart}", partIndex.ToString());
                    }
                }
                message = message.Replace("{timeLimit}", partsText);
            }
            // Clears any placeholder the resource text contains but this path did not fill.
            return RemoveUnusedPH(message);
        }
        private static string CreatePollHtml(Veldabex.BizObjects.Tas.Tests.Test t, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, AppUser user, System.Nullable<System.Guid> trainingId, System.Nullable<System.Guid> trainerId) {
            // A poll uses its custom start page only when StartPageText is non-empty and the
            // standard text is switched off.
            if (!string.IsNullOrEmpty(t.StartPageText) && !t.UseStandardStartPageText) {
                return CreateNormalTestSpecialHtml(t, dl, user, trainingId, trainerId);
            }
            // Counts come from the test definition, since no session exists at this point.
            return user.ResourceString("TasWebPlayer.PollReadyMessage").Replace("{questionCount}", t.GetQuestionCount().ToString()).Replace("[number of questions]", t.GetQuestionCount().ToString());
        }
        private static string CreateFeedbackHtml(Veldabex.BizObjects.Tas.Tests.Test t, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, AppUser user, System.Nullable<System.Guid> trainingId, System.Nullable<System.Guid> trainerId) {
            if (!string.IsNullOrEmpty(t.StartPageText) && !t.UseStandardStartPageText) {
                return CreateNormalTestSpecialHtml(t, dl, user, trainingId, trainerId);
            }
            return user.ResourceString("TasWebPlayer.FeedbackReadyMessage").Replace("{questionCount}", t.GetQuestionCount().ToString()).Replace("[number of questions]", t.GetQuestionCount().ToString());
        }
        /// <summary>
        /// Works from an explicit session and passes no training ids, so a custom start page here
        /// never shows training info.
        /// </summary>
        private string CreateNormalTestHtml(Veldabex.BizObjects.Tas.Tests.Test t, Veldabex.BizObjects.Tas.Tests.TestSession ts, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, AppUser user) {
            if (!string.IsNullOrEmpty(t.StartPageText) && !t.UseStandardStartPageText) {
                return CreateNormalTestSpecialHtml(t, dl, user, default(System.Nullable<System.Guid>), default(System.Nullable<System.Guid>));
            }
            return CreateNormalTestHtmlBasicTest(t, ts, user);
        }
        /// <summary>
        /// Works like the context-based CreateNormalTestHtml, but it reads parts from the test
        /// definition and optionally takes a question count from the session.
        /// </summary>
        private string CreateNormalTestHtmlBasicTest(Veldabex.BizObjects.Tas.Tests.Test t, Veldabex.BizObjects.Tas.Tests.TestSession ts, AppUser user) {
            System.Collections.Generic.List<Veldabex.BizObjects.Tas.Tests.TestPart> parts = t.TestParts;
            int questionCount;
            string message;
            bool noTimeLimit;
            System.Nullable<int> timeLimit;
            // For a single-part test, a test-level limit is copied onto that part, changing the
            // part itself, so the loop and branch below read it. Example: a test limit of 1200
            // seconds becomes the part's 1200 and shows as "20".
            if (parts.Count == 1) {
                timeLimit = t.TimeLimit;
                if (timeLimit.HasValue) {
                    parts[0].TimeLimit = t.TimeLimit;
                }
            }
            questionCount = t.GetQuestionCount();
            // The session's question count replaces the test's count when a session is given.
            if (ts != null) {
                questionCount = ts.GetQuestionCount();
            }
            message = user.ResourceString("TasWebPlayer.ReadyMessage").Replace("{questionCount}", questionCount.ToString()).Replace("[number of questions]", questionCount.ToString());
            noTimeLimit = true;
            foreach (Veldabex.BizObjects.Tas.Tests.TestPart testPart in parts) {
                timeLimit = testPart.TimeLimit;
                if (timeLimit.HasValue) {
                    noTimeLimit = false;
                }
            }
            if (noTimeLimit) {
                message = message.Replace("{timeLimit}", user.ResourceString("TasWebPlayer.NoTimeLimit"));
            } else if (parts.Count == 1) {
                string current = message;
                string timeLimitPlaceholder = "{timeLimit}";
                string timeLimitText = user.ResourceString("TasWebPlayer.TimeLimit");
                string minutesPlaceholder = "{minutes}";
                timeLimit = parts[0].TimeLimit;
                // This uses integer division, so 90 seconds shows as "1" and 1800 as "30".
                message = current.Replace(timeLimitPlaceholder, timeLimitText.Replace(minutesPlaceholder, (timeLimit.Value / 60).ToString()));
            } else {
                string partsText = user.ResourceString("TasWebPlayer.ReadyMessageTestparts").Replace("{testparts}", parts.Count.ToString());
                int partIndex = 0;
                foreach (Veldabex.BizObjects.Tas.Tests.TestPart part in parts) {
                    partIndex++;
                    timeLimit = part.TimeLimit;
                    if (timeLimit.HasValue) {
                        string previous = partsText;
                        string partText = user.ResourceString("TasWebPlayer.ReadyMessageTestpartTimeLimit").Replace("{testpart}", partIndex.ToString());
                        string minutesPlaceholder = "{minutes}";
                        timeLimit = part.TimeLimit;
                        // Builds each timed part line by appending to the text collected so far,
                        // numbered from 1 in list order.
                        partsText = previous + partText.Replace(minutesPlaceholder, (timeLimit.Value / 60).ToString());
                    } else {
                        partsText += user.ResourceString("TasWebPlayer.ReadyMessageTestpartNoTimeLimit").Replace("{testpart}", partIndex.ToString());
                    }
                }
                message = message.Replace("{timeLimit}", partsText);
            }
            return RemoveUnusedPH(message);
        }
        /// <summary>
        /// Fills the test's own start-page text with test mode, name, topics, counts, total time,
        /// trial count and per-part values. It also adds training info when both ids have values.
        /// Every replacement is a plain substring replace, so a token the text does not contain is
        /// simply skipped.
        /// </summary>
        private static string CreateNormalTestSpecialHtml(Veldabex.BizObjects.Tas.Tests.Test t, Veldabex.BizObjects.Tas.DataLayers.DataLayer dl, Veldabex.Core.Interfaces.IAppUser user, System.Nullable<System.Guid> trainingId, System.Nullable<System.Guid> trainerId) {
            string text = t.StartPageText;
            System.Collections.Generic.List<Veldabex.BizObjects.Tas.Tests.TestPart> parts = t.TestParts;
            string modeText = string.Empty;
            System.Text.StringBuilder topics;
            System.Collections.Generic.List<System.Guid> topicIds;
            int totalTime;
            string testTime;
            int partIndex;
            // Test modes not listed below leave modeText empty, so [testmode] becomes "".
            Veldabex.BizObjects.Tas.Tests.Test.TestMode mode = t.Mode;
            switch (mode) {
            case Veldabex.BizObjects.Tas.Tests.Test.TestMode.Exam:
                modeText = user.ResourceString("Learner.Test.TestTypeExam");
                break;
            case Veldabex.BizObjects.Tas.Tests.Test.TestMode.Exercise:
                modeText = user.ResourceString("Learner.Test.TestTypeExercise");
                break;
            case Veldabex.BizObjects.Tas.Tests.Test.TestMode.Poll:
                modeText = user.ResourceString("Learner.Test.TestTypePoll");
                break;
            case Veldabex.BizObjects.Tas.Tests.Test.TestMode.Feedback:
                modeText = user.ResourceString("Learner.Test.TestTypeFeedback");
                break;
            }
            text = text.Replace("[testmode]", modeText);
            text = text.Replace("[test name]", t.TitleForLearners);
            topics = new System.Text.StringBuilder();
            // Collects each topic id once, in first-seen order across all parts and blocks.
            // Example: blocks with topics A, B, A give A, B.
            topicIds = new System.Collections.Generic.List<System.Guid>();
            foreach (Veldabex.BizObjects.Tas.Tests.TestPart part in parts) {
                foreach (Veldabex.BizObjects.Tas.Tests.QuestionBlock block in part.QuestionBlocks) {
                    if (!topicIds.Contains(block.TopicId)) {
                        topicIds.Add(block.TopicId);
                    }
                }
            }
            foreach (System.Guid topicId in topicIds) {
                if (topics.Length > 0) {
                    topics.Append(", ");
                }
                // One category lookup per distinct topic. The name is shown in the user's
                // language.
                Veldabex.BizObjects.Tas.Categories.QuestionCategory category = dl.GetSingleQuestionCategory(topicId);
                if (category != null && category.Name != null) {
                    topics.Append(category.Name.GetText(user.LanguageId));
                }
            }
            text = text.Replace("[topic]", topics.ToString());
            text = text.Replace("[number of questions]", t.GetQuestionCount().ToString());
            // With more than one part, the total is the sum of the part limits and untimed parts
            // add 0. Otherwise the test-level limit is used. Example: parts of 600 and 900 seconds
            // give 1500.
            totalTime = 0;
            if (parts.Count > 1) {
                foreach (Veldabex.BizObjects.Tas.Tests.TestPart part in parts) {
                    if (part.TimeLimit.HasValue) {
                        totalTime += part.TimeLimit.Value;
                    }
                }
            } else if (t.TimeLimit.HasValue) {
                totalTime = t.TimeLimit.Value;
            }
            testTime = string.Empty;
            // A total of 0 counts as no limit. Otherwise integer division gives minutes, so 1500
            // shows as "25".
            if (totalTime == 0) {
                testTime = user.ResourceString("TasWebPlayer.NoTimeLimit");
            } else {
                testTime = (totalTime / 60).ToString();
            }
            text = text.Replace("[testtime]", testTime);
            text = text.Replace("[testparts]", parts.Count.ToString());
            if (t.MaximumExecutions.HasValue) {
                int executionCount = ((object)dl as Veldabex.BizObjects.Tas.DataLayers.DataLayerDb).GetTestExecutionCount(((Veldabex.Web.Model.AdminTool.AbstractModelBase<System.Guid>) t).Id.Value, user.UserId);
                // Shows the upcoming attempt number. Example: 2 earlier executions with a maximum
                // of 3 give "3. <TimespanStart text> 3 <PossibleCalls text>".
                text = text.Replace("[number of trials]", string.Format("{0}. {1} {2} {3}", new object[] { executionCount + 1, user.ResourceString("AdminTool.General.TimespanStart"), t.MaximumExecutions.Value, user.ResourceString("TasWebPlayer.PossibleCalls") }));
            } else {
                text = text.Replace("[number of trials]", user.ResourceString("TasWebPlayer.Unlimited"));
            }
            // Per-part tokens are numbered from 1. PLACEHOLDERS lists them only up to 9, so that
            // is as far as RemoveUnusedPH can clear them.
            partIndex = 1;
            foreach (Veldabex.BizObjects.Tas.Tests.TestPart part in parts) {
                if (part.TimeLimit.HasValue) {
                    text = text.Replace(string.Format("[testpart-time{0}]", (object)partIndex), (part.TimeLimit.Value / 60).ToString());
                } else {
                    text = text.Replace(string.Format("[testpart-time{0}]", (object)partIndex), user.ResourceString("TasWebPlayer.NoTimeLimit"));
                }
                text = text.Replace(string.Format("[testpart-questions{0}]", (object)partIndex), part.GetQuestionCount().ToString());
                partIndex++;
            }
            if (trainingId.HasValue && trainerId.HasValue) {
                text = TestResultsRendering.RenderTrainingInfo(text, trainingId.Value, trainerId.Value, user);
            }
            return RemoveUnusedPH(text);
        }
        private static string RemoveUnusedPH(string msg) {
            // Runs after all real values are filled, so it only removes tokens still left in the
            // text. Tokens outside PLACEHOLDERS stay as they are.
            foreach (string placeholder in PLACEHOLDERS) {
                if (msg.Contains(placeholder)) {
                    msg = msg.Replace(placeholder, "");
                }
            }
            return msg;
        }
        private static string CreateGroupTestHtml(Veldabex.BizObjects.Tas.TestExecution.TestSessionContext ExecutionContext) {
            // Group tests get one fixed resource message without placeholders, so RemoveUnusedPH
            // is not needed.
            return ExecutionContext.AppUser.ResourceString("TasWebPlayer.GroupTestReadyMessage");
        }
        /// <summary>
        /// Builds an HTML table with one row per question block whose topic loads. Each row has a
        /// select named after the topic id, offering how many questions to take from that block.
        /// </summary>
        private static string CreateTopicSelectionHtml(Veldabex.BizObjects.Tas.TestExecution.TestSessionContext ExecutionContext) {
            if ((object)ExecutionContext.Test == null) {
                return string.Empty;
            }
            System.Text.StringBuilder html = new System.Text.StringBuilder();
            html.Append(ExecutionContext.AppUser.ResourceStringWithSeparator("TasWebPlayer.TopicSelectionReadyMessage"));
            html.Append("<br /><br /><table border='0' class=\"TasWebPlayer_SplashText\">");
            foreach (Veldabex.BizObjects.Tas.Tests.TestPart part in ExecutionContext.Test.TestParts) {
                foreach (Veldabex.BizObjects.Tas.Tests.QuestionBlock block in part.QuestionBlocks) {
                    // Looks up the topic through the shared DataLayer and casts the result to
                    // QuestionCategoryTopic. A null result skips the row.
                    Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic topic = (Veldabex.BizObjects.Tas.Categories.QuestionCategoryTopic)(object)DataLayer.GetQuestionCategory(block.TopicId, new SerializeOptions(false, 0));
                    if (topic != null) {
                        html.Append("<tr>");
                        html.Append("<td>");
                        if (topic.Name != null) {
                            html.Append(topic.Name.GetText(ExecutionContext.AppUser.LanguageId));
                        }
                        html.Append("</td>");
                        html.Append("<td>");
                        html.Append("<select name='" + topic.Id.ToString() + "' style=\"width:50px\">");
                        int questionCount = block.GetQuestionCount();
                        // Offers counts in steps of 5 below the block's total, with 0 preselected,
                        // and then the total itself. Example: 12 gives 0, 5, 10, 12; 10 gives 0,
                        // 5, 10; 0 gives only an unselected 0.
                        for (int count = 0; count < questionCount; count += 5) {
                            if (count == 0) {
                                html.Append(string.Format("<option value='{0}' selected='selected'>{0}</option>", (object) count));
                            } else {
                                html.Append(string.Format("<option value='{0}'>{0}</option>", (object) count));
                            }
                        }
                        html.Append(string.Format("<option value='{0}'>{0}</option>", (object) questionCount));
                        html.Append("</select>");
                        html.Append("</td>");
                        html.Append("</tr>");
                    }
                }
            }
            html.Append("</table>");
            return html.ToString();
        }
        /// <summary>
        /// Every token that any start text here may contain, including the seminar tokens filled by
        /// RenderTrainingInfo. RemoveUnusedPH uses this list to strip tokens left unfilled.
        /// </summary>
        private static string[] PLACEHOLDERS = new string[] { "{questionCount}", "{timeLimit}", "{minutes}", "{testparts}", "{testpart}", "[test name]", "[testmode]", "[topic]", "[number of questions]", "[testtime]", "[testparts]", "[number of trials]", "[testpart-time1]", "[testpart-time2]", "[testpart-time3]", "[testpart-time4]", "[testpart-time5]", "[testpart-time6]", "[testpart-time7]", "[testpart-time8]", "[testpart-time9]", "[testpart-questions1]", "[testpart-questions2]", "[testpart-questions3]", "[testpart-questions4]", "[testpart-questions5]", "[testpart-questions6]", "[testpart-questions7]", "[testpart-questions8]", "[testpart-questions9]", "[seminar title]", "[seminar trainerln]", "[seminar trainerfn]", "[seminar startDate]", "[seminar endDate]" };
        /// <summary>
        /// A single static data-layer instance shared by every call and every thread using this
        /// class.
        /// </summary>
        private static Veldabex.BizObjects.Tas.DataLayers.DataLayerDb DataLayer = new Veldabex.BizObjects.Tas.DataLayers.DataLayerDb();
        public TestStart() {
        }
    }
}
