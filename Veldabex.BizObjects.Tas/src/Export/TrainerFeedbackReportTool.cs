/*
 * Produces a trainer feedback report as an Excel file by building Web Forms tables in memory and
 * exporting them. GenerateAndExportFeedbackResults lays out a statistics table and a results
 * table, then hands their labels and cells to BindFeedbackResultsToControls. It then exports the
 * tables and returns the stored file id. The binding step counts active participants for the
 * filters in TrainerFeedbackParameters and loads the matching feedback sessions. It renders each
 * distinct test either aggregated through FeedbackEvaluation or user by user in RenderTestPerUser.
 * Because it takes general controls, the binding step can also fill controls other than the ones
 * built here.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Export;
using Veldabex.Web.Model.AdminTool;

namespace Veldabex.BizObjects.Tas.Export
{
    public class TrainerFeedbackReportGenerator
    {
        readonly TrainerFeedbackParameters _parameters;
        readonly DataLayerDb _dataLayer;
    
        public TrainerFeedbackReportGenerator(TrainerFeedbackParameters parameters, DataLayerDb dataLayer) 
        {
            _parameters = parameters;
            _dataLayer = dataLayer;
        }

        public Guid GenerateAndExportFeedbackResults()
        {
            var testSessionStats = new HtmlTable();

            var lbParticipatedUserCount = new Label();
            var lbAssignedUserCount = new Label();
            testSessionStats.Rows.Add(CreateRow(new[]
            {
                new Label() { Text = _parameters.RequestingUser.ResourceStringWithSeparator("AdminTool.Stats.EventFeedback.AssignedUsers") }, 
                lbAssignedUserCount 
            }));
            testSessionStats.Rows.Add(CreateRow(new[]
            { 
                new Label() { Text = _parameters.RequestingUser.ResourceStringWithSeparator("AdminTool.Stats.EventFeedback.ParticipatedUserTrainings") }, 
                lbParticipatedUserCount 
            }));

            var results = new HtmlTable();

            var noFeedbackMessage = new Label()
            {
                Text = _parameters.RequestingUser.ResourceString("AdminTool.Stats.EventFeedback.NoFeedback")
            };
            // The results table gets a message row, then this cell as its own row. The
            // HtmlTableCell array picks the cell overload of CreateRow, so the cell is added
            // directly rather than wrapped in another cell.
            var questionResults = new HtmlTableCell();
            results.Rows.Add(CreateRow(new[] { noFeedbackMessage }));
            results.Rows.Add(CreateRow(new[] { questionResults }));
            
            // testSessionStats is passed as resultsHeader and results as resultsContainer, so
            // binding sets the visibility of both exported tables.
            BindFeedbackResultsToControls(lbAssignedUserCount, lbParticipatedUserCount, noFeedbackMessage, testSessionStats, results, questionResults);
            
            var export = new Veldabex.Export.Exporter(_parameters.RequestingUser);
            export.InitExportToXLS("TrainerFeedbackReport.xlsx");
            if (testSessionStats.Visible)
                export.ExportHTMLcontrolToXLS(testSessionStats);
            export.ExportHTMLcontrolToXLS(results);
            return export.FinishExportToXLSAndGetFileId();
        }
        
        /// <summary>
        /// With no active participants, only the no-feedback message is made visible and the count
        /// labels stay empty. Otherwise the assigned count is the participant row count and the
        /// participated count is the number of feedback session rows, not distinct users. The
        /// message then shows only when there are no sessions.
        /// </summary>
        public void BindFeedbackResultsToControls(Label lbAssignedUserCount, 
            Label lbParticipatedUserCount, 
            System.Web.UI.Control noFeedbackMessage, 
            System.Web.UI.Control resultsHeader, 
            System.Web.UI.Control resultsContainer, 
            System.Web.UI.Control questionResults)
        {
            var activeParticipantCount = BOTraining.GetActiveParticipants(_parameters.RequestingUser.UserId, 
                null, 
                _parameters.TrainingEventId, 
                _parameters.TrainingTitleId, 
                _parameters.TrainerId,
                _parameters.Department, 
                _parameters.FromDate, 
                _parameters.ToDate).Rows.Count;

            if (activeParticipantCount == 0)
            {
                noFeedbackMessage.Visible = true;
                return;
            }

            resultsHeader.Visible = true;
            resultsContainer.Visible = true;
            

            lbAssignedUserCount.Text = activeParticipantCount.ToString();

            var feedbackSessionData = BOTraining.GetFeedbackSessions(null, _parameters.TrainingEventId, _parameters.TrainingTitleId, _parameters.TrainerId, 
                _parameters.Department, _parameters.FromDate, _parameters.ToDate);
            
            // Collects distinct non-empty test ids in first-seen order, so each test is rendered
            // once across all its sessions.
            var testIdsForSessions = new System.Collections.Generic.List<Guid>();
            foreach (DataRow dr in feedbackSessionData.Rows)
            {
                var id = WELRODOR.Utils.CommonHelper.GetGuid(dr["test_id"]);
                if (id != Guid.Empty && !testIdsForSessions.Contains(id))
                    testIdsForSessions.Add(id);
            }
            
            lbParticipatedUserCount.Text = feedbackSessionData.Rows.Count.ToString();
            noFeedbackMessage.Visible = (feedbackSessionData.Rows.Count == 0);

            var evaluationTool = new FeedbackEvaluation(_parameters.RequestingUser);
            foreach (Guid testId in testIdsForSessions)
            {
                var test = _dataLayer.GetTest(testId);
                // A test title heading is added only when the sessions span more than one test.
                if (testIdsForSessions.Count > 1)
                {
                    questionResults.Controls.Add(FeedbackEvaluation.CreateLabel(test.Title, true));
                    questionResults.Controls.Add(new LiteralControl("<br>"));
                    questionResults.Controls.Add(new LiteralControl("<br>"));
                }
                
                if (_parameters.IsAggregate)
                    evaluationTool.RenderTestAgregated(test, feedbackSessionData, questionResults, _dataLayer, false);
                else
                    RenderTestPerUser(test, feedbackSessionData, questionResults);
                
                questionResults.Controls.Add(new LiteralControl("<br>"));
            }
        }

        /// <summary>
        /// Renders a test's answers grouped by user. Users are numbered 1, 2, and so on in order of
        /// first appearance rather than named. For each user, the questions of every part and block
        /// are walked, and a category heading is added the first time that category appears for the
        /// user.
        /// </summary>
        private void RenderTestPerUser(Test t, DataTable feedbackSessions, System.Web.UI.Control questionResults)
        {
            // A DataTable.Select filter expression, comparing the id as quoted text.
            var rows = feedbackSessions.Select($"test_id='{t.Id}'");

            var testUserIds = new System.Collections.Generic.List<int>();
            foreach (var userRow in rows)
            {
                var id = WELRODOR.Utils.CommonHelper.GetInt(userRow["user_id"], 0);
                // User ids that are missing or not positive map to 0 and are skipped.
                if (id > 0 && !testUserIds.Contains(id))
                    testUserIds.Add(id);
            }

            // Created once and shared across every user and block; when the test does not consider
            // excluding questions, null is passed to GetSessionQuestions.
            System.Collections.Generic.List<Guid> testExclusions = null;
            if (t.ConsiderExcludingQuestions)
                testExclusions = new System.Collections.Generic.List<Guid>();
            var evaluation = new FeedbackEvaluation(_parameters.RequestingUser);
            var userCount = 0;
            foreach (int tui in testUserIds)
            {
                userCount++;
                questionResults.Controls.Add(FeedbackEvaluation.CreateLabel(
                                                      $"{_parameters.RequestingUser.ResourceStringWithSeparator("AdminTool.Stats.EventFeedback.User")} {userCount}", true));
                questionResults.Controls.Add(new LiteralControl("<br>"));
                questionResults.Controls.Add(new LiteralControl("<br>"));
                
                // Narrows the rows to this user's sessions; the answers below are gathered from
                // each of them.
                rows = feedbackSessions.Select($"test_id='{t.Id}' and user_id={tui}");

                // Reset per user, so category numbering restarts for each user: the first new
                // category is headed "I. " and the second "II. ".
                var renderedCategoryIds = new System.Collections.Generic.List<Guid>();
                foreach (TestPart part in t.TestParts)
                {
                    foreach (QuestionBlock qb in part.QuestionBlocks)
                    {
                        foreach (TestSessionQuestion tsq in qb.GetSessionQuestions(testExclusions, _dataLayer, true, _parameters.RequestingUser.Mandator.Id, (TestSession.TestSessionMode)t.Mode, t.QuestionOrdering))
                        {
                            var category = _dataLayer.GetQuestionCategory(tsq.TopicId);
                            if (category != null && !renderedCategoryIds.Contains(category.Id))
                            {
                                renderedCategoryIds.Add(category.Id);
                                Label label = FeedbackEvaluation.CreateLabel(FeedbackEvaluation.NumberToRoman(renderedCategoryIds.Count) + ". ", true);
                                label.Text += category.Name.GetText(_parameters.RequestingUser.LanguageId);
                                questionResults.Controls.Add(label);
                            }
                                    
                            // Collects this user's answered copy of the question from each of
                            // their sessions; sessions lacking that question are skipped.
                            var questionUserAnswerList = new System.Collections.Generic.List<Question>();
                            foreach (DataRow userRow in rows)
                            {
                                Guid testSessionId = WELRODOR.Utils.CommonHelper.GetGuid(userRow["id"]);
                                TestSessionQuestion tsqResult = _dataLayer.GetTestSessionQuestion(testSessionId, tsq.Question.Id);
                                if(tsqResult != null && tsqResult.Question!=null)
                                    questionUserAnswerList.Add(tsqResult.Question);
                            }
                            questionResults.Controls.Add(evaluation.RenderQuestionResult(tsq.Question, questionUserAnswerList, 
                                                                                          true, false, true, true, "FeedbackQuestionResult"));
                            questionResults.Controls.Add(new LiteralControl("<br>"));
                        }
                    }
                }
            }
            // Column widths are computed once, over everything rendered for the test.
            evaluation.CalculateColumnWidth(questionResults);
        }
        
        /// <summary>
        /// Wraps each control in its own cell and delegates to the cell overload, giving one row
        /// with one cell per control.
        /// </summary>
        private HtmlTableRow CreateRow(System.Collections.Generic.IEnumerable<System.Web.UI.Control> cellcontents)
        {
            return CreateRow(cellcontents.Select(c => new HtmlTableCell()
            {
                Controls = { c }
            }));
        }
        private HtmlTableRow CreateRow(System.Collections.Generic.IEnumerable<HtmlTableCell> cells)
        {
            var row = new HtmlTableRow();
            foreach (var cell in cells)
                row.Cells.Add(cell);
            return row;
        }
    }

    /// <summary>
    /// Holds the filters passed to the BOTraining queries, plus the requesting user whose resource
    /// strings, mandator and language shape the output. IsAggregate chooses aggregated rendering
    /// over per-user rendering.
    /// </summary>
    public class TrainerFeedbackParameters
    {
        public AppUser RequestingUser { get; set; }
        public Guid TrainerId { get; set; }
        public Guid TrainingTitleId { get; set; }
        public Guid TrainingEventId { get; set; }
        public string Department { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public bool IsAggregate { get; set; }
    }
}
