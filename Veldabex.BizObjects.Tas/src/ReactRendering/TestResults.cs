/*
 * Builds the result-page data for a test session. That data is a list of links to wrongly answered
 * questions, a custom result page made by filling placeholder tokens in the test's result text,
 * and point tables grouped either by topic or by subject group. The three static methods share no
 * state. Each reads scores and question lists from the TestSession, resolves category names
 * through the DataLayer and takes texts from the AppUser's language and resource strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using System.Web;
using Veldabex.Core.DTO.TasPlayer;

namespace Veldabex.BizObjects.Tas.ReactRendering
{
    public class TestResults
    {
        #region Standard UI Rendering

        /// <summary>
        /// Walks every part and question in order and adds one link for each question whose ID is
        /// in that part's incorrect list, titled with the question name in the user's language. A
        /// URL is set only when the data layer is a DataLayerDb and the user's mandator has the
        /// wrong-answers link flag on. Otherwise the link carries only a title.
        /// </summary>
        public static List<LinkContext> WrongQuestions(TestSession ts, DataLayer dl, AppUser user, string appPathRoot)
        {
            List<LinkContext> retVal = new List<LinkContext>();
            int numberOfWrongQuestions = 0;
            foreach (TestSessionPart sp in ts.Parts)
            {
                List<Guid> wrongQuestionIDs = new List<Guid>();
                wrongQuestionIDs = sp.GetIncorrectQuestionIds();
                foreach (TestSessionQuestion sq in sp.SessionQuestions)
                {
                    string title = "";
                    if (wrongQuestionIDs.Contains(sq.Id))
                    {
                        title = sq.Question.Name.GetText(user.LanguageId);
                        LinkContext retLink = new LinkContext
                        {
                            title = title
                        };
                        Mandator tM = null;
                        // A mandator is fetched only for a database data layer, so with other data
                        // layer types the links never get a URL. The lookup is repeated for each
                        // wrong question.
                        if (dl is DataLayerDb)
                        {
                            tM = BOMandator.GetMandator(user.MandantId);
                        }

                        if (tM != null && tM.TestsystemTestergebnisLinkFalscheAntworten)
                        {
                            // Builds a javascript: pseudo-URL that opens a 500 by 400 popup on the
                            // wrong-answers page with the question ID. appPathRoot is joined
                            // directly to the page path, so it needs a trailing slash: "/app/"
                            // gives
                            // "/app/LearnerDesktop/WrongAnswersDetails.aspx?question_id=...".
                            string linkPath = string.Format("javascript:void(window.open('{0}LearnerDesktop/WrongAnswersDetails.aspx?question_id={1}', 'popup', 'height=400,width=500,location=no,scrollbars=no,resizable=yes'));", appPathRoot, sq.Id);
                            retLink.url = linkPath;
                        }
                        retVal.Add(retLink);
                        numberOfWrongQuestions += 1;
                    }
                }
            }
            return retVal;
        }
        public static string CustomTestResult(TestSession ts, Test testInfo, DataLayer dl, AppUser user)
        {


            // string.Replace is case-sensitive and replaces every occurrence of a token. A token
            // that is missing from the text is simply skipped.
            string resultPageHtml = testInfo.ResultPageText.Replace("[correct questions]", ts.GetCorrectQuestionCount().ToString());
            resultPageHtml = resultPageHtml.Replace("[number of questions]", ts.GetQuestionCount().ToString());

            // The session's UserId is converted with CommonHelper.GetInt, using 0 as the fallback
            // value.
            resultPageHtml = resultPageHtml.Replace("[name]", BOUser.GetUserName(CommonHelper.GetInt(ts.UserId, 0), testInfo.MandatorId));
            resultPageHtml = resultPageHtml.Replace("[test name]", testInfo.TitleForLearners);
            // Without an end date on the current part, any "[date]" token is left in the output as
            // it is.
            if (ts.CurrentPart.EndDate.HasValue)
            {
                resultPageHtml = resultPageHtml.Replace("[date]", ts.CurrentPart.EndDate.Value.ToString(user.ResourceString("ShortDateFormatString")));
            }
            // Collect the topics of all questions.
            StringBuilder sbTopics = new StringBuilder();
            // Gathers distinct topic IDs in the order they are first seen across all parts; null
            // session questions are skipped.
            List<Guid> topicIds = new List<Guid>();

            foreach (TestSessionPart sp in ts.Parts)
            {
                foreach (TestSessionQuestion sq in sp.SessionQuestions)
                {
                    if (sq != null)
                    {
                        Guid topicId = sq.TopicId;
                        if (!topicIds.Contains(topicId))
                        {
                            topicIds.Add(topicId);
                        }
                    }
                }
            }

            foreach (Guid topicId in topicIds)
            {

                // The separator depends only on whether the builder already holds text, and it is
                // written before the lookup. A topic that fails to resolve after an earlier one
                // therefore still adds ", ".
                if (sbTopics.Length > 0)
                {
                    sbTopics.Append(", ");
                }
                // The "as" cast turns a category that is not a topic into null, which adds no
                // name.
                QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                if (topic != null)
                {
                    sbTopics.Append(topic.Name.GetText(user.LanguageId));
                }
            }
            resultPageHtml = resultPageHtml.Replace("[topic]", sbTopics.ToString());

            // Only show the percentage and the scoring result for tests.
            if (ts.Mode == TestSession.TestSessionMode.Exam || ts.Mode == TestSession.TestSessionMode.Exercise)
            {
                // The percentage is appended with a percent sign, so a value of 75 becomes "75%".
                resultPageHtml = resultPageHtml.Replace("[percentage]", ts.GetScoringPercentage().ToString() + "%");

                string testResult;
                if (ts.Passed(dl))
                {
                    // A leading space is added so the pass or fail text sits apart from the text
                    // before the token.
                    testResult = " " + user.ResourceString("LearnerDesktop.Tests.TestResults.Passed");
                }
                else
                {
                    testResult = " " + user.ResourceString("LearnerDesktop.Tests.TestResults.NotPassed");
                }

                resultPageHtml = resultPageHtml.Replace("[test result]", testResult);
            }
            else
            {
                // Poll and feedback sessions get these two tokens blanked.
                resultPageHtml = resultPageHtml.Replace("[percentage]", "");
                resultPageHtml = resultPageHtml.Replace("[test result]", "");
            }

            // Training and trainer tokens are filled by TestResultsRendering from the session's
            // training and trainer IDs.
            resultPageHtml = TestResultsRendering.RenderTrainingInfo(resultPageHtml, ts.TrainingId, ts.TrainerId, user);

            // Resolve grade.
            if (ts.UseGrading && ts.GetGrade() != null && ts.GetGrade().Name != null)
            {
                // The grade appears as the localized "Grade" label, a colon and the grade name.
                // When grading is off or no named grade exists, the token is blanked.
                resultPageHtml = resultPageHtml.Replace("[grade]", user.ResourceString("LearnerDesktop.Tests.TestResults.Grade") + ": " + ts.GetGrade().Name.GetText(user.LanguageId));
            }
            else
            {
                resultPageHtml = resultPageHtml.Replace("[grade]", "");
            }
            return resultPageHtml;
        }
        #endregion
        #region PointResult
        /// <summary>
        /// Returns point rows as group contexts. ByTopic yields one untitled group holding a row
        /// per topic. BySubjectGroup yields one group per subject group, each with its topic rows
        /// and a subtotal. Any other calculation mode returns an empty list. The per-topic
        /// dictionaries are fetched once and indexed by topic ID, so every topic read here must be
        /// present as a key in each of them.
        /// </summary>
        public static List<GroupResultContext> PointResult(TestSession ts, DataLayer dl, AppUser user)
        {
            List<GroupResultContext> retVal = new List<GroupResultContext>();
            int totalSum = 0;
            int maximumSum = 0;
            IDictionary<Guid, int> topicQuestionCount = ts.GetTopicsQuestionCount();
            IDictionary<Guid, int> topicCorrectQuestionCount = ts.GetTopicsCorrectQuestionCount();
            IDictionary<Guid, double> topicPercentage = ts.GetTopicsScorePercentage();
            IDictionary<Guid, int> topicMaxScore = ts.GetTopicScoreMax();
            IDictionary<Guid, int> topicScore = ts.GetTopicScore();
            if (ts.ResultCalculationMode == TestSession.TestResultCalulcationMode.ByTopic)
            {
                List<TopicResultContext> topicResults = new List<TopicResultContext>();
                // The group is added before its rows exist. The rows show up because topicResults
                // is the same list object that is filled below.
                retVal.Add(new GroupResultContext
                {
                    title = "",
                    points = "",
                    topicresults = topicResults
                });
                foreach (Guid topicId in topicQuestionCount.Keys)
                {
                    string title = string.Empty;
                    // The empty GUID topic keeps an empty title; a topic ID that no longer
                    // resolves gets the deleted-topic label.
                    if (topicId != Guid.Empty)
                    {
                        QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;
                        if (topic != null)
                        {
                            title = topic.Name.GetText(user.LanguageId);
                        }
                        else
                        {
                            title = user.ResourceString("AdminTool.Test.TopicDeleted");
                        }
                    }
                    // For a score of 6 with a maximum of 10 and 60 percent, the row reads "6
                    // <ResultOf> 10 <ResultsPoints> (60 % )", including the space before the
                    // closing parenthesis.
                    string points = topicScore[topicId].ToString() + " " + user.ResourceString("TasWebPlayer.ResultOf")
                                                                + " " + topicMaxScore[topicId].ToString() + " "
                                                                + user.ResourceString("Learner.Test.ResultsPoints");
                    string pointsPercentage = string.Empty;
                    totalSum += CommonHelper.GetInt(topicScore[topicId], 0);
                    maximumSum += CommonHelper.GetInt(topicMaxScore[topicId], 0);
                    double diff = (double)(Math.Round((decimal.Divide(topicCorrectQuestionCount[topicId], topicQuestionCount[topicId])), 2, MidpointRounding.ToEven) * 100);
                    // The displayed percentage comes from GetTopicsScorePercentage, not from the
                    // ratio of correct questions computed on the line above.
                    pointsPercentage = topicPercentage[topicId].ToString() + " % ";
                    topicResults.Add(new TopicResultContext
                    {
                        title = title,
                        points = string.Format("{0} ({1})", points, pointsPercentage)
                    });
                }
            }
            else if (ts.ResultCalculationMode == TestSession.TestResultCalulcationMode.BySubjectGroup)
            {
                IDictionary<Guid, double> subjectGroupPercentage = ts.GetSubjectGroupScorePercentage();
                // Maps each subject group to its distinct topics in first-seen order. A topic used
                // in two subject groups is listed under both.
                IDictionary<Guid, List<Guid>> subjectGroupTopics = new Dictionary<Guid, List<Guid>>();

                foreach (TestSessionPart sp in ts.Parts)
                {
                    foreach (TestSessionQuestion sq in sp.SessionQuestions)
                    {
                        if (subjectGroupTopics.ContainsKey(sq.SubjectGroupId))
                        {
                            if (!subjectGroupTopics[sq.SubjectGroupId].Contains(sq.TopicId))
                            {
                                subjectGroupTopics[sq.SubjectGroupId].Add(sq.TopicId);
                            }
                        }
                        else
                        {
                            subjectGroupTopics[sq.SubjectGroupId] = new List<Guid>();
                            subjectGroupTopics[sq.SubjectGroupId].Add(sq.TopicId);
                        }
                    }
                }
                foreach (Guid subjectGroupId in subjectGroupTopics.Keys)
                {
                    int howmanyrow = 1;
                    int subPointsSum = 0;
                    int subMaximumSum = 0;
                    GroupResultContext groupResults = new GroupResultContext();
                    var tdPoints = "";
                    // Like the ByTopic group, this group is added first and filled in through the
                    // same reference afterwards.
                    retVal.Add(groupResults);
                    QuestionCategory questionCategory = dl.GetSingleQuestionCategory(subjectGroupId);

                    if (questionCategory != null)
                    {
                        // If the subject group category is not found, the group title stays unset.
                        groupResults.title = questionCategory.Name.GetText(user.LanguageId);

                    }
                    List<TopicResultContext> topicResults = new List<TopicResultContext>();
                    groupResults.topicresults = topicResults;
                    foreach (Guid topicId in subjectGroupTopics[subjectGroupId])
                    {
                        string title = string.Empty;
                        if (topicId != Guid.Empty)
                        {
                            QuestionCategoryTopic topic = dl.GetSingleQuestionCategory(topicId) as QuestionCategoryTopic;

                            if (topic != null)
                            {
                                title = topic.Name.GetText(user.LanguageId);
                            }
                            else
                            {
                                title = user.ResourceString("AdminTool.Test.TopicDeleted");
                            }
                        }
                        string points = topicScore[topicId].ToString() + " " + user.ResourceString("TasWebPlayer.ResultOf")
                                                                    + " " + topicMaxScore[topicId].ToString() + " "
                                                                    + user.ResourceString("Learner.Test.ResultsPoints");
                        string pointsPercentage = topicPercentage[topicId].ToString() + " % ";
                        // The subtotal adds up the raw topic scores. Topics at 4 of 5 and 3 of 5
                        // give "7 <ResultOf> 10 <ResultsPoints>".
                        subPointsSum += topicScore[topicId];
                        subMaximumSum += topicMaxScore[topicId];
                        maximumSum += CommonHelper.GetInt(topicMaxScore[topicId], 0);
                        howmanyrow++;
                        topicResults.Add(new TopicResultContext
                        {
                            title = title,
                            points = string.Format("{0} ({1})", points, pointsPercentage)
                        });
                    }

                    tdPoints = subPointsSum.ToString() + " " + user.ResourceString("TasWebPlayer.ResultOf")
                                      + " " + subMaximumSum.ToString() + " "
                                      + user.ResourceString("Learner.Test.ResultsPoints");
                    // The group percentage comes from GetSubjectGroupScorePercentage and is not
                    // derived from the subtotals above.
                    string tdPointsPercentage = subjectGroupPercentage[subjectGroupId].ToString() + " % ";
                    groupResults.points = string.Format("{0} ({1})", tdPoints, tdPointsPercentage);
                    totalSum += subPointsSum;
                }
            }
            return retVal;
        }
        #endregion
    }
}
