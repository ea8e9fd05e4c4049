/*
 * Builds ASP.NET WebForms table controls that sum up feedback answers from many test sessions,
 * question by question, and also offers a data-only variant that returns the same grouping.
 * RenderTestAgregated walks the test's parts, blocks and session questions. For each question it
 * gathers every session's copy from the data layer and hands the list to RenderQuestionResult,
 * which picks the choice or value renderer by question type. The choice renderer writes a
 * percentage width into a header cell, and CalculateColumnWidth then makes two passes over the
 * finished control tree so that questions with the same answer captions share one width. Instance
 * methods localise through the AppUser given to the constructor, so they need that constructor
 * rather than the parameterless one.
 */
#region Imports
using Export;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using WELRODOR.Utils;
using Veldabex.BizObjects;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
#endregion

namespace Veldabex.BizObjects.Tas.Export
{
    public class FeedbackEvaluation : IExportable
    {
        /// <summary>
        /// Supplies the language id, the mandator id and the resource strings for everything
        /// rendered by this instance.
        /// </summary>
        private AppUser _appuser;

        private AppUser User
        {
            get { return this._appuser; }
            set { _appuser = value; }
        }

        /// <summary>
        /// Read from the user on every access; it selects the text language and also builds
        /// CultureInfo for number formatting.
        /// </summary>
        private int LanguageId
        {
            get { return this.User.LanguageId; }
        }

        /// <summary>
        /// Returns the localized ResourceString for the passed key.
        /// </summary>
        private string ResourceString(string key)
        {
            return this.User.ResourceString(key);
        }

        #region Constructors

        public FeedbackEvaluation() { }

        public FeedbackEvaluation(AppUser user)
        {
            this.User = user;
        }

        #endregion Constructors

        #region Render Testsessions
        public void RenderTestAgregated(Test t, DataTable feedbackSessions, Control container, DataLayerDb dl, bool hideValueAnswers)
        {
            // Picks this test's feedback sessions with a DataTable.Select filter that compares
            // test_id to the test id as a quoted string.
            DataRow[] dtRows = feedbackSessions.Select(String.Format("test_id='{0}'", t.Id));

            List<Guid> topics = new List<Guid>();

            // Stays null unless the test considers excluding questions; otherwise one list
            // instance is passed to every GetSessionQuestions call for this test.
            List<Guid> excludingQuestions = null;
            if (t.ConsiderExcludingQuestions)
                excludingQuestions = new List<Guid>();

            foreach (TestPart part in t.TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    var sessionQuestions = block.GetSessionQuestions(excludingQuestions, dl, true, this.User.Mandator.Id, (TestSession.TestSessionMode)t.Mode, t.QuestionOrdering);
                    foreach (TestSessionQuestion sessionQuestion in sessionQuestions)
                    {
                        var topic = dl.GetQuestionCategory(sessionQuestion.TopicId);
                        // A heading is emitted only for the first question of each topic; later
                        // questions of that topic, and questions whose topic is not found, get
                        // none.
                        if (topic != null && !topics.Contains(topic.Id))
                        {
                            topics.Add(topic.Id);

                            Label l = CreateLabel(NumberToRoman(topics.Count) + ". ", true);
                            l.Text += topic.Name.GetText(this.LanguageId);
                            container.Controls.Add(l);
                        }

                        // Collects each session's own answered copy of this question; sessions
                        // without that question are skipped, so the list can be shorter than the
                        // number of session rows.
                        List<Question> questions = new List<Question>();
                        foreach (DataRow dr in dtRows)
                        {
                            Guid sessionId = CommonHelper.GetGuid(dr["id"]);
                            TestSessionQuestion TSQ = dl.GetTestSessionQuestion(sessionId, sessionQuestion.Question.Id);
                            if (TSQ != null && TSQ.Question != null)
                                questions.Add(TSQ.Question);
                        }

                        // Counts are always shown here, and every question table is added straight
                        // to the container so the width pass can find it.
                        container.Controls.Add(RenderQuestionResult(sessionQuestion.Question, questions, true, hideValueAnswers, cssClass: "FeedbackQuestionResult"));
                        container.Controls.Add(new LiteralControl("<br>"));

                    }
                }
            }
            // Runs only after all question tables are in the container, because it matches header
            // rows across every question rendered for the test.
            this.CalculateColumnWidth(container);
        }   

        /// <summary>
        /// Same walk as the control overload, but returns one CategoryQuestionResult per session
        /// question instead of building controls. The topic label fields are filled only on the
        /// first result of each topic and stay null otherwise, and the index ends in "." with no
        /// trailing space.
        /// </summary>
        public List<CategoryQuestionResult> RenderTestAgregated(Test t, DataTable feedbackSessions, DataLayerDb dl, bool hideValueAnswers)
        {
            List<CategoryQuestionResult> results = new List<CategoryQuestionResult>();

            DataRow[] dtRows = feedbackSessions.Select(String.Format("test_id='{0}'", t.Id));

            List<Guid> topics = new List<Guid>();

            List<Guid> excludingQuestions = null;
            if (t.ConsiderExcludingQuestions)
                excludingQuestions = new List<Guid>();

            foreach (TestPart part in t.TestParts)
            {
                foreach (QuestionBlock block in part.QuestionBlocks)
                {
                    var sessionQuestions = block.GetSessionQuestions(excludingQuestions, dl, true, this.User.Mandator.Id, (TestSession.TestSessionMode)t.Mode, t.QuestionOrdering);
                    foreach (TestSessionQuestion sessionQuestion in sessionQuestions)
                    {
                        var categoryQuestion = new CategoryQuestionResult();

                        QuestionCategory topic = dl.GetQuestionCategory(sessionQuestion.TopicId);
                        if (topic != null && !topics.Contains(topic.Id))
                        {
                            topics.Add(topic.Id);

                            categoryQuestion.TopicLabelIndex = NumberToRoman(topics.Count) + ".";
                            categoryQuestion.TopicLabelText = topic.Name.GetText(this.LanguageId);
                        }

                        foreach (DataRow dr in dtRows)
                        {
                            Guid sessionId = CommonHelper.GetGuid(dr["id"]);
                            TestSessionQuestion TSQ = dl.GetTestSessionQuestion(sessionId, sessionQuestion.Question.Id);
                            if (TSQ != null && TSQ.Question != null)
                                categoryQuestion.QuestionList.Add(TSQ.Question);
                        }

                        results.Add(categoryQuestion);
                    }
                }
            }

            return results;
        }

        #endregion Render Testsessions

        /// <summary>
        /// Renders the aggregated result of a question.
        /// </summary>
        public WebControl RenderQuestionResult(Question referenceQuestion, List<Question> questionList, bool displayCount, bool hideValueAnswers, bool displayQuestionName = true, bool displayQuestionText = true, string cssClass = "FeedbackQuestionResult")
        {
            var questionTable = new Table();
            questionTable.CssClass = cssClass;

            // Stays null when the name is hidden or the question has no name; the colspan further
            // down is then skipped.
            TableCell questionCell = null;
            if (displayQuestionName)
                questionCell = RenderQuestionName(questionTable, referenceQuestion);

            // A combined question gets one row per sub-question, each holding a nested table built
            // recursively from the matching sub-question of every session. The outer table returns
            // early without the "type" marker, so the width pass walks into it and reaches the
            // nested tables.
            if (referenceQuestion.Type == Question.QuestionType.Combined)
            {
                foreach (var questionElement in referenceQuestion.QuestionElements)
                {
                    if (questionElement is Question)
                    {
                        var row = new TableRow();
                        var cell = new TableCell();
                        row.Cells.Add(cell);
                        questionTable.Rows.Add(row);

                        var subQuestionList = new List<Question>();
                        foreach (var question in questionList)
                        {
                            var subQuestion = question.GetSubQuestion(questionElement.Id);
                            if (subQuestion != null)
                                subQuestionList.Add(subQuestion);
                        }

                        // The recursive call falls back to the defaults for displayQuestionName
                        // and displayQuestionText, so sub-questions always show their name and
                        // text.
                        cell.Controls.Add(RenderQuestionResult((Question)questionElement, subQuestionList, displayCount, hideValueAnswers, cssClass: "FeedbackQuestionResult"));
                    }
                }

                return questionTable;
            }

            // Each rendered part replaces the value with the renderer's column count, and the name
            // cell's colspan follows it; part types the switch does not handle keep the earlier
            // value.
            var width = 100;
            foreach (var element in referenceQuestion.QuestionElements)
            {
                if (element != null && element is QuestionPart)
                {
                    var part = (QuestionPart)element;

                    var partList = new List<QuestionPart>();
                    foreach (var question in questionList)
                    {
                        // Finds, by id, the part in this session's question that matches the
                        // reference part.
                        var subPart = (QuestionPart)question.GetChildElement(part.Id);
                        if (subPart != null)
                            partList.Add(subPart);
                    }

                    switch (referenceQuestion.Type)
                    {
                        case Question.QuestionType.ClozePulldown:
                        case Question.QuestionType.MultipleChoice:
                        case Question.QuestionType.SingleChoice:
                            width = RenderQuestionPartChoice(questionTable, part, partList, displayCount, displayQuestionText);
                            break;

                        case Question.QuestionType.Cloze:
                        case Question.QuestionType.Value:
                        case Question.QuestionType.Open:
                            width = RenderQuestionPartValue(questionTable, part, partList, hideValueAnswers);
                            break;
                    }

                    if (questionCell != null)
                        questionCell.Attributes.Add("colspan", width.ToString());
                }
            }

            // Marks the table for CalculateQuestionTable; tables without this attribute are only
            // searched for nested ones.
            questionTable.Attributes.Add("type", "question");
            return questionTable;
        }

        private TableCell RenderQuestionName(Table t, Question q)
        {
            // short version - only print the question number - not the name - because the question name is not expressive and only important in the writing process of the training.
            if (q == null || q.Name == null)
                return null;
            // Shows the localised "Question" caption followed by the question number, and falls
            // back to the localised name only when the number is empty.
            string name = User.ResourceStringWithSeparator("AdminTool.Stats.AdminFeedbackTrainingUser.Question") + " ";
            if (!string.IsNullOrEmpty(q.Number))
                name += q.Number;
            else
                name += q.Name.GetText(LanguageId, true); //FALLBACK



            TableRow row = new TableRow();
            TableCell cell = new TableCell();
            cell.Controls.Add(CreateLabel(name, false, "10px", true));
            row.Cells.Add(cell);
            t.Rows.Add(row);

            return cell;
        }

        private int RenderQuestionPartChoice(Table t, QuestionPart referencePart, List<QuestionPart> partList, bool displayCount, bool displayQuestionText = true)
        {
            // Column 1 is the question-text column, and each choice option adds one more. For
            // three options the method returns 4, which the caller uses as the name cell's
            // colspan.
            var column = 1;
            var totalLength = 0;

            var headerRow = new TableRow();
            var answerRow = new TableRow();

            t.Rows.Add(headerRow);
            t.Rows.Add(answerRow);

            // Always created, but added to the header row and given a width only when the question
            // text is shown, which puts an empty cell above the text cell.
            var headerCell = new TableCell();
            var questionText = string.Empty;
            if (displayQuestionText)
            {
                headerRow.Cells.Add(headerCell);

                var answerCell = new TableCell();
                answerRow.Cells.Add(answerCell);

                // The question text goes in the first cell of the answer row, under the empty
                // header cell, while the option captions fill the header row.
                questionText = MultilingualText.GetAllTexts(referencePart.LayoutableElements, LanguageId, HtmlStringTools.EStripType.Default);
                answerCell.Controls.Add(CreateLabel(questionText, false, "10px", true));
            }

            foreach (var element in referencePart.LayoutableElements)
            {
                if (element is AnswerPartChoice)
                {
                    var answerPart = (AnswerPartChoice)element;

                    var questionCell = new TableCell();
                    headerRow.Cells.Add(questionCell);
                    questionCell.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
                    // Caption lengths are summed so the text column's share of the width can be
                    // worked out below.
                    var tmpHeaderText = MultilingualText.GetFirstText(answerPart.LayoutableElements, LanguageId, HtmlStringTools.EStripType.Default).Replace("\r", "");
                    totalLength += tmpHeaderText.Length;
                    questionCell.Controls.Add(CreateLabel(tmpHeaderText, true));

                    var choiceCell = new TableCell();
                    choiceCell.Style.Add(HtmlTextWriterStyle.TextAlign, "center");
                    answerRow.Cells.Add(choiceCell);
                    // Counts the answers from all sessions whose AnswerPartId is this option, so a
                    // multiple-choice session can add to several options.
                    var count = 0;
                    foreach (var tmpPart in partList)
                    {
                        foreach (var answer in tmpPart.Answers)
                        {
                            if (answer is AnswerChoice && ((AnswerChoice)answer).AnswerPartId == element.Id)
                                count++;
                        }
                    }

                    // With counts shown, the number appears; without them only an "X" marks an
                    // option that was picked at least once.
                    if (displayCount)
                        choiceCell.Controls.Add(CreateLabel(count.ToString(), true));
                    else
                    {
                        if(count > 0)
                            choiceCell.Controls.Add(CreateLabel("X", true));
                    }


                    column++;
                }
            }

            // The check for a zero total avoids dividing by zero when the question text and every
            // caption are empty.
            if (displayQuestionText && totalLength + questionText.Length > 0)
            {
                // Integer share of the text in all the text. For a 60-character question with
                // captions "Yes" and "No" (5 characters), 6000 / 65 gives 92, written as "92%".
                var percentage = questionText.Length * 100 / (totalLength + questionText.Length);
                headerCell.Style.Add(HtmlTextWriterStyle.Width, percentage.ToString() + "%");
            }

            return column;
        }

        /// <summary>
        /// Adds a header row with the part's text, then one row per value answer across all
        /// sessions. It always returns a colspan of 1.
        /// </summary>
        private int RenderQuestionPartValue(Table t, QuestionPart referencePart, List<QuestionPart> partList, bool hideValueAnswers)
        {
            var headerRow = new TableRow();
            t.Rows.Add(headerRow);

            var headerCell = new TableCell();
            headerRow.Cells.Add(headerCell);

            headerCell.Controls.Add(CreateLabel(MultilingualText.GetAllTexts(referencePart.LayoutableElements, LanguageId, HtmlStringTools.EStripType.Simple), false, "10px", true));

            foreach (var part in partList)
            {
                foreach (var answer in part.Answers)
                {
                    if (answer is AnswerValue)
                    {
                        var resultRow = new TableRow();
                        t.Rows.Add(resultRow);

                        var resultCell = new TableCell();
                        resultRow.Cells.Add(resultCell);

                        // Hidden answers still get one "..." row each, so the number of answers
                        // stays visible.
                        if (hideValueAnswers)
                        {
                            resultCell.Controls.Add(CreateLabel("...", false, "10px", false));
                        }
                        else if (answer is AnswerValueText)
                        {
                            var value = (AnswerValueText)answer;
                            // The text is HTML-encoded before MultilineText splits it into lines
                            // and builds the labels, so any markup the user typed shows as literal
                            // text.
                            resultCell.Controls.Add(MultilineText(System.Web.HttpUtility.HtmlEncode(value.GetText(LanguageId) ?? string.Empty), false, "10px", false));
                        }
                        else if (answer is AnswerValueNumber)
                        {
                            var value = (AnswerValueNumber)answer;
                            // An integer answer shows its lower bound and adds " - upper" only
                            // when the bounds differ, formatted with the user's culture.
                            if (value.IntOnly)
                            {
                                string text = value.LowerBound.ToString(this.CultureInfo);
                                if (value.LowerBound != value.UpperBound)
                                    text += " - " + value.UpperBound.ToString(this.CultureInfo);
                                resultCell.Controls.Add(CreateLabel(text, false, "10px", false));
                            }
                            else
                            {
                                // DoubleFormat returns an empty string if formatting with the
                                // culture throws.
                                string text = DoubleFormat(value.LowerBound);
                                if (value.LowerBound != value.UpperBound)
                                    text += " - " + DoubleFormat(value.UpperBound);
                                resultCell.Controls.Add(CreateLabel(text, false, "10px", false));
                            }
                        }
                        else if (answer is AnswerValueDate)
                        {
                            var value = (AnswerValueDate)answer;
                            string text = value.LowerBound.ToShortDateString();
                            if (value.LowerBound != value.UpperBound)
                                text += " - " + value.UpperBound.ToShortDateString();
                            resultCell.Controls.Add(CreateLabel(text, false, "10px", false));

                            // Just one date can be given.
                            break;
                        }
                    }
                }
            }

            return 1;
        }

        public static Label CreateLabel(string text, bool bold)
        {
            return CreateLabel(text, bold, null, false);
        }

        public static Label CreateLabel(string text, bool bold, string paddingLeft, bool removeHTMLtags)
        {
            var label = new Label();
            // Only the exact lowercase "<p>" and "</p>" tags are removed, and this happens before
            // the optional full strip.
            text = text.Replace("<p>", "").Replace("</p>", "");
            label.Text = text;
            label.Font.Bold = bold;

            // Padding
            if (!string.IsNullOrEmpty(paddingLeft))
                label.Style.Add(HtmlTextWriterStyle.PaddingLeft, paddingLeft);

            // With removeHTMLtags set, the text already cleared of paragraph tags is replaced by
            // its fully stripped form.
            if (removeHTMLtags)
                label.Text = HtmlStringTools.StripHTML(text, HtmlStringTools.EStripType.Complete);

            return label;
        }

        /// <summary>
        /// Splits only on "\r\n" and drops empty entries, so blank lines vanish and a lone "\n"
        /// does not start a new row.
        /// </summary>
        public static Control MultilineText(string text, bool bold, string paddingLeft, bool removeHTMLtags)
        {
            var table = new Table();
            table.CssClass = "FeedbackQuestionResultValueText";

            var texList = text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var content in texList)
            {
                var resultRow = new TableRow();
                table.Rows.Add(resultRow);

                var resultCell = new TableCell();
                resultRow.Cells.Add(resultCell);

                resultCell.Controls.Add(CreateLabel(content, bold, paddingLeft, removeHTMLtags));
            }

            return table;
        }

        public static string NumberToRoman(int number)
        {
            // Accepts 0 to 3999, and 0 returns "N".
            if ((number < 0) || (number > 3999))
                throw new ArgumentException("Value must be in the range 0 - 3,999.");

            if (number == 0)
                return "N";

            int[] values = {
			    1000,
			    900,
			    500,
			    400,
			    100,
			    90,
			    50,
			    40,
			    10,
			    9,
			    5,
			    4,
			    1 };

            string[] numerals = {
			    "M",
			    "CM",
			    "D",
			    "CD",
			    "C",
			    "XC",
			    "L",
			    "XL",
			    "X",
			    "IX",
			    "V",
			    "IV",
			    "I" };

            StringBuilder sb = new StringBuilder();

            // Walks all 13 value/numeral pairs from largest to smallest, taking each as often as
            // it fits. For 14 this gives X then IV, making "XIV"; for 1994 it gives M, CM, XC, IV.
            for (int i = 0; i < 13; i++)
            {
                while (number >= values[i])
                {
                    number -= values[i];
                    sb.Append(numerals[i]);
                }
            }

            return sb.ToString();
        }

        public static void RemoveRowsByFilter(DataTable dt, string filter)
        {
            // Select returns an array snapshot, so removing rows from dt.Rows inside the loop does
            // not disturb the iteration.
            foreach(DataRow row in dt.Select(filter))
            {
                dt.Rows.Remove(row);
            }
        }

        /// <summary>
        /// Use the syntax string.Format(mask, args) to create the string for the new column. The name of the usedColumns are assignable to the args.
        /// </summary>
        /// <param name="dt">The datatable to operate on.</param>
        /// <param name="newColumn">The name of the newly added column.</param>
        /// <param name="mask">Use the syntax string.Format(mask, args) to create the string for the new column.</param>
        /// <param name="usedColumns">Relevant columns.</param>
        public static void AddColumAsCombination(DataTable dt, string newColumn, string mask, string[] usedColumns)
        {

            // An existing column makes the call do nothing; its values are neither recomputed nor
            // overwritten.
            if (dt.Columns.Contains(newColumn))
                return;

            dt.Columns.Add(newColumn);

            // One args array is reused and fully overwritten for each row, one slot per used
            // column, in the order of usedColumns.
            string[] args = new string[usedColumns.Length];

            foreach (DataRow row in dt.Rows)
            {
                for (int i = 0; i < usedColumns.Length; i++)
                {
                    // DateTime values become short dates in the current culture, and all other
                    // values use ToString, so DBNull gives an empty string. For example, mask "{0}
                    // ({1})" over name and date yields "Smith (…date…)".
                    if (row[usedColumns[i]] is DateTime)
                        args[i] = ((DateTime)row[usedColumns[i]]).ToShortDateString();
                    else
                        args[i] = row[usedColumns[i]].ToString();
                }

                row[newColumn] = string.Format(mask, args);
            }
        }

        private CultureInfo CultureInfo
        {
            get
            {
                // A new culture is built from LanguageId, used as an LCID, on every access.
                return new CultureInfo(LanguageId);
            }
        }

        private string DoubleFormat(double dbl)
        {
            try
            {
                return dbl.ToString(this.CultureInfo);
            }
            catch
            {
                return "";
            }
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(FeedbackEvaluation));
        
        #region IExportable Members

        /// <summary>
        /// Always throws NotSupportedException; this class is used only through its render methods.
        /// </summary>
        public void Export(Mandator mandator, AppUser user, Veldabex.Export.Helper.ExportFormat format, List<object> parameters, MemoryStream outputStream, out string mimeType)
        {
            throw new NotSupportedException();
        }

        #endregion IExportable Members

        /// <summary>
        /// One entry per session question from the data-only RenderTestAgregated. QuestionList
        /// starts empty and can only be replaced inside the class.
        /// </summary>
        public class CategoryQuestionResult
        {
            public string TopicLabelIndex { get; set; }
            public string TopicLabelText { get; set; }
            public List<Question> QuestionList { get; private set; }

            public CategoryQuestionResult()
            {
                this.QuestionList = new List<Question>();
            }
        }

        /// <summary>
        /// Counts distinct positive user_id values; a value of zero, or one that GetInt cannot read
        /// and so defaults to 0, is ignored. The backwards walk does not change the count.
        /// </summary>
        public static int DistinctUserCount(DataTable dtFeedbackSessions)
        {
            List<int> userIds = new List<int>();

            for (int i = dtFeedbackSessions.Rows.Count - 1; i >= 0; i--)
            {
                int userid = CommonHelper.GetInt(dtFeedbackSessions.Rows[i]["user_id"], 0);
                if (userid > 0 && !userIds.Contains(userid))
                    userIds.Add(userid);
            }

            return userIds.Count;
        }

        #region Calculate ColumnWidth

        /// <summary>
        /// Both passes share rowWidths. The first stores, for each distinct set of answer captions,
        /// the widest text share seen. The second writes that stored value back into every matching
        /// row.
        /// </summary>
        public void CalculateColumnWidth(Control c)
        {
            // Calculate the remaining width
            Dictionary<TableRow, int> rowWidths = new Dictionary<TableRow, int>();
            CalculateColumnWidth(c, rowWidths, false);
            // For example, two Yes/No questions at 70% and 90% store 70, then merge to min(max(70,
            // 90), 80) = 80, and pass two sets both to 80%. The 80 cap applies only when widths
            // merge, not to the first value stored.
            CalculateColumnWidth(c, rowWidths, true);
        }

        private void CalculateColumnWidth(Control c, Dictionary<TableRow, int> rowWidths, bool setWidth)
        {
            foreach (Control control in c.Controls)
            {
                // Only tables carrying the question marker are measured; every other control is
                // searched recursively, which reaches nested combined-question tables.
                if (control is Table && ((Table)control).Attributes["type"] == "question")
                    this.CalculateQuestionTable(control as Table, rowWidths, setWidth);
                else
                    CalculateColumnWidth(control, rowWidths, setWidth);
            }
        }

        private void CalculateQuestionTable(Table t, Dictionary<TableRow, int> rowWidths, bool setWidth)
        {
            foreach (TableRow row in t.Rows)
            {
                // Only rows whose first cell has a width qualify, which in practice means choice
                // header rows rendered with question text.
                if (row.Cells.Count > 0 && row.Cells[0].Style[HtmlTextWriterStyle.Width] != null)
                {
                    // Save the width for each row
                    int width = CommonHelper.GetInt(row.Cells[0].Style[HtmlTextWriterStyle.Width].Replace("%", ""), 0);

                    TableRow foundRow = null;
                    // A row matches a stored row when both have the same cell count and every cell
                    // except the first holds equal controls. The first cell is skipped because it
                    // holds the width being merged.
                    foreach (TableRow r in rowWidths.Keys)
                    {
                        // check, if rows have the  same count of controls
                        if (r.Cells.Count == row.Cells.Count)
                        {
                            // iterate over all cells - except the first - and check, if controls are equal
                            int i = 1;
                            for (; i < row.Cells.Count; i++)
                            {
                                // if controls are unequal: stop
                                if (!ControlsAreEqual(row.Cells[i], r.Cells[i]))
                                    break;
                            }

                            // if rows are equal: continue
                            if (i == row.Cells.Count)
                            {
                                // row has been found
                                foundRow = r;
                                break;
                            }
                        }
                    }


                    if (foundRow != null)
                    {
                        if (setWidth)
                            row.Cells[0].Style[HtmlTextWriterStyle.Width] = rowWidths[foundRow].ToString() + "%";
                        else
                            rowWidths[foundRow] = Math.Min(Math.Max(rowWidths[foundRow], width), 80);
                    }
                    else
                        rowWidths.Add(row, width);
                }
            }
        }

        /// <summary>
        /// Compares the child controls pairwise and recursively first, then the types, and for
        /// labels the text. Other properties are ignored, so headers with the same captions match
        /// even across different questions.
        /// </summary>
        private bool ControlsAreEqual(Control c1, Control c2)
        {
            if (c1.Controls.Count != c2.Controls.Count)
                return false;

            for (int i = 0; i < c1.Controls.Count; i++)
            {
                if (!ControlsAreEqual(c1.Controls[i] as WebControl, c2.Controls[i] as WebControl))
                    return false;
            }

            if (c1.GetType() != c2.GetType())
                return false;

            else if (c1 is Label && (((Label)c1).Text != ((Label)c2).Text))
                return false;

            return true;
        }

        #endregion Calculate ColumnWidth
    }
}
