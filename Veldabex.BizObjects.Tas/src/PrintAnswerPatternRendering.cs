/*
 * Builds printable answer sheets and evaluation keys for a test session, and can also hand off to
 * a separate results renderer. RenderObjectToWriter reads a session id and an optional mode from a
 * field string, loads the session and its test, and either hands off to TestResultsRendering or
 * walks every part and question with RenderTestSession. Questions are laid out as table rows
 * inside page columns. The fields _columnIndex, _lines, _currentTable and _currentQuestionTopic
 * carry the layout position from one question to the next, and NextColumn moves it on, adding a
 * new page when a page's columns are used up. RenderTestSession sets _test before any layout runs
 * and clears it at the end, so the layout helpers only work during that call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core;
using Veldabex.ConfigurationSections;
using Veldabex.Web.UI;

namespace Veldabex.BizObjects.Tas
{
    public partial class PrintAnswerPatternRendering : PrintRendering
    {
        /// <summary>
        /// Mode numbers are accepted by the Mode setter only in the range 0 to MODE_MAX, so
        /// MODE_MAX has to stay equal to the highest mode constant.
        /// </summary>
        public const int MODE_ANSWER_PATTERN = 0;
        public const int MODE_EVALUATION_PATTERN = 1;
        public const int MODE_TEST_RESULTS = 2;
        public const int MODE_TEST_RESULT_DETAILS = 3;
        public const int MODE_TEST_RESULT_ONLY = 4;
        public const int MODE_MAX = 4;

        /// <summary>
        /// Set only by the parent constructor; when present, it supplies the language and the topic
        /// lookup instead of this instance's own.
        /// </summary>
        private PrintTestRendering _parent;

        /// <summary>
        /// The current rendering mode. The pattern layout in RenderTestSessionPart handles only
        /// MODE_ANSWER_PATTERN and MODE_EVALUATION_PATTERN and throws for the others.
        /// </summary>
        private int _mode;

        private Test _test;
        /// <summary>
        /// Heading of the current part, set by the part title pages and reused by NextColumn as the
        /// header of every page added for that part.
        /// </summary>
        private String _partTitle;

        private TestSession _testSession;
        private TestSessionQuestion _testSessionQuestion;
        /// <summary>
        /// Number of lines already used in the current column, reset to 0 by NextColumn and
        /// compared with Options.MaxLinesInAnswersColumn to decide when to break.
        /// </summary>
        private int _lines;
        private int _questionNr;
        /// <summary>
        /// One-based index of the current column on the current page; 0 means no column has been
        /// started yet for this part.
        /// </summary>
        private int _columnIndex;
        private ParagraphTable _currentTable;
        /// <summary>
        /// Last topic whose heading was printed. It is not reset between parts, so a heading is
        /// printed only when the topic changes from one question to the next, even across a part
        /// boundary.
        /// </summary>
        private QuestionCategoryTopic _currentQuestionTopic;

        public PrintAnswerPatternRendering(DataLayer dataLayer)
            : base(dataLayer)
        {
        }

        /// <summary>
        /// Throws InvalidCastException if the parent is not a PrintTestRendering, because the cast
        /// is unconditional.
        /// </summary>
        public PrintAnswerPatternRendering(PrintRendering parent, int mode)
            : base(parent)
        {
            _parent = (PrintTestRendering)parent;
            _mode = mode;
        }

        public int Mode
        {
            get { return _mode; }
            set
            {
                // A value outside 0..MODE_MAX is rejected with ArgumentOutOfRangeException and the
                // previous mode is kept.
                if (value >= 0 && value <= MODE_MAX)
                    _mode = value;
                else
                    throw new ArgumentOutOfRangeException("Invalid mode number: " + value.ToString());
            }
        }

        public DataLayer DataLayer
        {
            get { return _dataLayer; }
            set { _dataLayer = value; }
        }

        /// <summary>
        /// When a parent exists, the getter returns the parent's language and ignores anything
        /// written through the setter, which only updates the base value.
        /// </summary>
        private int LanguageId
        {
            get
            {
                if (_parent == null)
                    return base.LanguageId;
                else
                    return _parent.LanguageId;
            }
            set { base.LanguageId = value; }
        }

        /// <summary>
        /// Expects field as "sessionId" or "sessionId,mode". For example, "&lt;guid&gt;,1" selects
        /// the session with that id and evaluation-pattern mode. Without a comma, the mode already
        /// set on the instance is kept.
        /// </summary>
        public override void RenderObjectToWriter(String field, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            LanguageId = languageId;
            Options = options;

            RenderingTitle = ResourceString("PrintEvaluationPattern.Title");

            String value;
            int pos = field.IndexOf(',');
            if (pos >= 0)
            {
                value = field.Substring(0, pos);
                // The text after the comma goes through the Mode setter, so a number outside 0..4
                // throws here, and non-numeric text throws FormatException from Convert.
                Mode = Convert.ToInt16(field.Substring(pos + 1));
            }
            else
                value = field;

            // An empty id or the all-zero Guid string renders nothing at all and leaves the writer
            // untouched.
            if (!String.IsNullOrEmpty(value) && value != Guid.Empty.ToString())
            {
                TestSession testSession = _dataLayer.GetTestSession(new Guid(value), new SerializeOptions());
                Test test = _dataLayer.GetTest(testSession, SerializeOptions.Default);

                if (testSession != null)
                {
                    // Results-only mode writes the results straight to w through
                    // TestResultsRendering. Every other mode builds the printable pattern document
                    // in this instance.
                    if (Mode == MODE_TEST_RESULT_ONLY)
                        RenderTestResults(testSession, w, options.RenderForLearnerView);
                    else
                        RenderTestSession(testSession, test, feedback, options.RenderForLearnerView);

                    // Render the document for display in browser
                    RenderToXML(Root);
                    // Runs in both branches, so in results-only mode the document tree is also
                    // written to w after the results renderer's output.
                    RenderToWriter(w);

                    return;
                }

                // Reached only when no session was found for the id; the base renderer then gets
                // the bare id without the mode suffix.
                base.RenderObjectToWriter(value, languageId, options, w, feedback);
            }
        }

        /// <summary>
        /// Runs the rendering with the id, language, options and writer already stored on the
        /// instance, then reports completion with the generated HTML as the final feedback payload.
        /// </summary>
        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            RenderObjectToWriter(Id, LanguageId, Options, Writer, feedback);

            if (feedback != null)
                feedback(this, true, 100, null, HtmlCode.ToString());
        }

        /// <summary>
        /// Emits an optional title page for the whole session, then one title page and one question
        /// layout per part. Nothing happens if either the session or the test is null. _questionNr
        /// is reset here, so question numbers run on across all parts of one session.
        /// </summary>
        public void RenderTestSession(TestSession testSession, Test test, LongTermOperationFeedbackDelegate feedback, bool isInLearnerView)
        {
            if (testSession == null || test == null)
                return;

            _test = test;
            _testSession = testSession;

            // Print title page
            if (_mode == MODE_ANSWER_PATTERN)
            {
                RenderingTitle = ResourceString("PrintAnswerPattern.Title");
                RenderAnswerPatternTitlePage(testSession, feedback, isInLearnerView);
            }

            // Question numbers continue across parts instead of restarting, because only this call
            // resets the counter.
            _questionNr = 0;

            // Print test session parts
            int partNr = 0;
            foreach (TestSessionPart testSessionPart in testSession.Parts)
            {
                StringBuilder sb = new StringBuilder();
                // The progress denominator for the part. It is the question count in the two
                // pattern modes and 1 otherwise, so that RenderTestSessionPart can compute
                // percentages.
                int max = 0;

                sb.Append(AppUser.ResourceString("Print.ProgressbarPrepare"));
                if (Mode == MODE_ANSWER_PATTERN)
                {
                    // The shown part number is partNr + 1 before the increment below, so the first
                    // part reads 1 whether or not the session has several parts.
                    sb.Append(String.Format(" " + AppUser.ResourceString("PrintAnswerPattern.ResultPartTitle"), (partNr + 1).ToString()));
                    max = testSessionPart.GetSessionQuestionsCount();
                }
                else if (Mode == MODE_EVALUATION_PATTERN)
                {
                    sb.Append(String.Format(" " + AppUser.ResourceString("PrintEvaluationPattern.PartTitle"), (partNr + 1).ToString()));
                    max = testSessionPart.GetSessionQuestionsCount();
                }
                else
                {
                    sb.Append(String.Format(" " + AppUser.ResourceString("PrintAnswerPattern.ResultPartTitle"), (partNr + 1).ToString()));
                    max = 1;
                }

                sb.Append(String.Format(" " + AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString()));

                if (feedback != null)
                    feedback(this, false, 0, sb.ToString(), null);

                // With several parts, parts are numbered 1, 2, 3, and so on. A single part gets 0,
                // which makes the title pages fall back to RenderingTitle instead of a "part n"
                // title.
                RenderTestSessionPart(testSessionPart, testSession.Parts.Count > 1 ? ++partNr : 0, feedback, max);
            }

            // Cleared so that the layout helpers, which all read _test, cannot be used outside a
            // RenderTestSession call.
            _test = null;
        }

        /// <summary>
        /// Starts the part on a fresh title page, works out the widest set of choice options for
        /// the column grid, and lays out every question that is not locked for printing. It then
        /// pads the last page with empty columns. Progress is reported per question as count * 100
        /// / max. For example, the 10th of 40 questions reports 25.
        /// </summary>
        private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback, int max)
        {
            if (part == null)
                return;

            switch (_mode)
            {
                case MODE_ANSWER_PATTERN:
                    RenderingTitle = ResourceString("PrintAnswerPattern.Title");
                    RenderAnswerPatternTitlePage(partNr);
                    break;

                case MODE_EVALUATION_PATTERN:
                    RenderingTitle = ResourceString("PrintEvaluationPattern.Title");
                    RenderEvaluationPatternTitlePage(partNr);
                    break;

                default:
                    throw new Exception("Unhandled mode for PrintAnswerPatternRenderig! Mode=" + _mode.ToString());
            }

            // Resetting to 0 makes the first question's NextColumn call start a new page, even if
            // the previous part left a page partly filled.
            _columnIndex = 0;

            // Get the maximum number of answers (used for # of columns, e.g. A-D = 4)
            int answersCount = 0;
            // answersCount ends as the largest number of choice options in any question or nested
            // sub-question of this part. RenderQuestionPartChoice uses it to choose between a
            // 6-cell and a 12-cell option grid.
            foreach (TestSessionQuestion question in part.SessionQuestions)
                GetAnswerCount(question.Question, ref answersCount);

            int count = 0;
            foreach (TestSessionQuestion sessionQuestion in part.SessionQuestions)
            {
                _testSessionQuestion = sessionQuestion;

                // Locked questions still count toward progress but take no number, so the
                // numbering skips nothing.
                if (!sessionQuestion.Question.LockedForPrinting)
                    RenderQuestion(sessionQuestion.Question, ++_questionNr, answersCount);

                if (feedback != null)
                    feedback(this, false, ++count * 100 / max, null, null);
            }

            _testSessionQuestion = null;

            // Render empty table cells to fill up the rest of the page
            while (_columnIndex < _test.ColumnsPerPrintPage)
            {
                NextColumn();
                _currentTable.AddRow(null).AddColumn(null, null).AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");
            }
        }

        /// <summary>
        /// Decides where the question goes before writing it. It may start a new column, adds a
        /// blank spacer and a topic heading when the topic changes, writes all sub-rows, and breaks
        /// to a new column afterwards if the column is now over the line limit. A null question is
        /// ignored.
        /// </summary>
        private void RenderQuestion(Question q, int questionNr, int answersCount)
        {
            bool newTopic = false;
            if (q == null)
                return;

            QuestionCategoryTopic questionTopic = null;
            if (_parent != null)
                questionTopic = _parent.FindQuestionCategoryTopic(_dataLayer, q);
            else
                questionTopic = QuestionCategoryTopic.FindByQuestion(_dataLayer, q);

            if (questionTopic != null)
            {
                if (_currentQuestionTopic == null || _currentQuestionTopic.Id != questionTopic.Id)
                {
                    _currentQuestionTopic = questionTopic;
                    newTopic = true;
                }
            }

            // The line estimate is the number of top-level elements plus 3 when a topic heading is
            // needed (one spacer row, the heading and a blank row).
            int lines = q.QuestionElements.Count; //number of sub-questions (including answers) in this question
            if (newTopic)
                lines += 3; //leave some empty and room for the topic title line

            // Breaks to a new column when none is open yet, or when the question would not fit but
            // would fit in an empty column. For example, with a limit of 20 and 18 lines used, a
            // 4-line question moves on because 4 > 2 and 4 <= 20. A question longer than the whole
            // limit stays where it is, and the check after rendering handles the overflow.
            if (_columnIndex == 0 || (lines > Options.MaxLinesInAnswersColumn - _lines && lines <= Options.MaxLinesInAnswersColumn))
                NextColumn();
            else if (newTopic)
            {
                //start with an empty row before the topic title if not at the top of a new page
                TableRow row = _currentTable.AddRow("center");
                row.CssClass = "AnswerPatternQuestionRow";
                RowColumn rowCol = row.AddColumn(null, null);
                rowCol.CssClass = "AnswerPatternQuestionColumn";
                // Spans the 12 grid cells used by the option rows, so the spacer stretches across
                // the whole table.
                rowCol.ColSpan = "12";
                rowCol.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");
                _lines += 1;
            }

            //render topic title if needed
            if (newTopic)
            {
                TableRow row = _currentTable.AddRow("center");
                row.CssClass = "AnswerPatternQuestionRow";
                RowColumn rowCol = row.AddColumn("left", null);
                rowCol.CssClass = "AnswerPatternQuestionColumn";
                rowCol.ColSpan = "12";
                rowCol.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, _currentQuestionTopic.Name.GetText(LanguageId)).CssClass =
                    "AnswerPatternTopicHeadline";

                TableRow row2 = _currentTable.AddRow(null);
                row2.CssClass = "AnswerPatternQuestionRow";
                RowColumn rowCol2 = row2.AddColumn(null, null);
                rowCol2.CssClass = "AnswerPatternQuestionColumn";
                rowCol2.ColSpan = "12";
                rowCol2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");

                // Counts the heading and the blank row; together with the optional spacer this
                // matches the 3 lines reserved above.
                _lines += 2;
            }

            int subQuestionNr = 0;
            // Numbering of sub-parts starts at 0 for each question and is passed by reference, so
            // nested sub-questions continue the same sequence.
            RenderSubQuestion(q, questionNr, ref subQuestionNr, answersCount);

            // Handles questions that overran the column, so the next question starts in a fresh
            // column.
            if (_lines > Options.MaxLinesInAnswersColumn)
                NextColumn();
        }

        /// <summary>
        /// Writes one row per element, recursing into nested questions. When the question has
        /// exactly one element, the counter is not increased and the row shows only the question
        /// number, such as "007". Otherwise the parts become "007.1", "007.2", and so on. A nested
        /// question increases the counter itself and then shares it with its own elements.
        /// </summary>
        private void RenderSubQuestion(Question q, int questionNr, ref int subQuestionNr, int answersCount)
        {
            // if we only have one question part we don't need to display the sub question number
            bool singleQuestion = q.QuestionElements.Count == 1;

            foreach (QuestionElement questionElement in q.QuestionElements)
            {
                // Sub question
                if (questionElement is Question)
                {
                    ++subQuestionNr;
                    RenderSubQuestion((Question)questionElement, questionNr, ref subQuestionNr, answersCount);
                }

                // Question part choice
                else if (questionElement is QuestionPartChoice)
                {
                    QuestionPartChoice qpc = (QuestionPartChoice)questionElement;
                    // Single choice means exactly one selectable answer on a question that is not
                    // of type MultipleChoice. It decides between letter labels in parentheses and
                    // digit labels in square brackets.
                    bool singleChoice = qpc.SelectableAnswers == 1 && q.Type != Question.QuestionType.MultipleChoice;
                    RenderQuestionPartChoice(qpc, questionNr, singleQuestion ? subQuestionNr : ++subQuestionNr, answersCount, singleChoice);
                }

                // Question part value
                else if (questionElement is QuestionPartValue)
                {
                    QuestionPartValue qpv = (QuestionPartValue)questionElement;
                    RenderQuestionPartValue(qpv, questionNr, singleQuestion ? subQuestionNr : ++subQuestionNr);
                }

                // Question part open
                else if (questionElement is QuestionPartOpen)
                {
                    QuestionPartOpen qpo = (QuestionPartOpen)questionElement;
                    RenderQuestionPartOpen(qpo, questionNr, singleQuestion ? subQuestionNr : ++subQuestionNr);
                }

                // Render an empty question part if not supported
                else
                {
                    // Elements of other types still get a numbered row with no answer cells, so
                    // the numbering stays continuous.
                    TableRow row;
                    RowColumn col;
                    RenderQuestionPartBase(questionNr, singleQuestion ? subQuestionNr : ++subQuestionNr, out row, out col);
                }
            }
        }

        /// <summary>
        /// Adds a new row to the current table with a 10% cell holding the question number padded
        /// to three digits. For example, question 7 with sub-part 2 gives "007.2", and sub-part 0
        /// gives "007".
        /// </summary>
        private void RenderQuestionPartBase(int questionNr, int subQuestionNr, out TableRow row, out RowColumn column)
        {
            row = _currentTable.AddRow("center");
            row.CssClass = "AnswerPatternQuestionRow";
            column = row.AddColumn("left", "10%");

            String questionNumber = questionNr.ToString("000");
            if (subQuestionNr > 0)
                questionNumber += "." + subQuestionNr.ToString();

            column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, questionNumber).CssClass = "AnswerPatternQuestionNumber";
        }

        /// <summary>
        /// Writes one row of option cells for a choice part. In answer-pattern mode every option is
        /// shown as an empty box to mark, "(a)" or "[1]". In evaluation mode only the correct
        /// options keep the brackets and the others are shown bare, giving a key that can be laid
        /// over a filled-in sheet.
        /// </summary>
        private void RenderQuestionPartChoice(QuestionPartChoice qpc, int questionNr, int subQuestionNr, int columnsCount, bool singleChoice)
        {
            TableRow row;
            RowColumn column;

            List<string> correctAnswers = new List<string>();

            RenderQuestionPartBase(questionNr, subQuestionNr, out row, out column);

            String text;
            String width;
            int maxItems;

            // <= 6 items -> use all 12 columns
            if (columnsCount <= 6)
            {
                maxItems = 6;
                width = "14%";
            }
            // more than 6 items -> fit them in the same space
            else
            {
                maxItems = 12;
                width = "7%";
            }

            // Don't process more answers per question than the page is wide
            for (int i = 0; i < maxItems; i++)
            {
                column = row.AddColumn("center", width);
                column.CssClass = "AnswerPatternQuestionColumn";

                // columns are centered around a unit:
                //   5 columns = |xx|
                //               c0c1
                // therefor we need to span over 2 cells for these 5 columns
                if (maxItems == 5)
                    column.ColSpan = "2";

                // Cells beyond this question's own options get an empty paragraph, so all rows in
                // the part keep the same number of cells.
                if (i < qpc.AnswerParts.Count)
                {
                    // Labels count up from 'a' for single choice and from '1' otherwise. For
                    // example, i = 2 gives 'c' or '3'.
                    char chr = (char)((singleChoice ? (int)'a' : (int)'1') + i);

                    if (_mode == MODE_ANSWER_PATTERN && singleChoice)
                        text = "(" + chr + ")";
                    else if (_mode == MODE_ANSWER_PATTERN)
                        text = "[" + chr + "]";
                    else
                    {
                        bool correct = false;
                        AnswerPartChoice answerPart = qpc.AnswerParts[i];

                        // An option is correct if the first choice specification whose answer
                        // refers to this option's Id reports it as correct. Options with no
                        // matching specification are treated as incorrect.
                        foreach (AnswerSpecification spec in qpc.AnswerSpecifications)
                        {
                            if (spec is AnswerChoiceSpecification)
                            {
                                AnswerChoiceSpecification aspec = (AnswerChoiceSpecification)spec;
                                if (aspec.Answer is AnswerChoice)
                                {
                                    AnswerChoice answerChoice = (AnswerChoice)aspec.Answer;
                                    if (answerChoice.AnswerPartId == answerPart.Id)
                                    {
                                        correct = aspec.IsCorrectAnswer(answerChoice);
                                        break;
                                    }
                                }
                            }
                        }

                        if (correct)
                        {
                            if (singleChoice)
                                text = "(" + chr + ")";
                            else
                                text = "[" + chr + "]";
                            correctAnswers.Add(text);
                        }
                        else
                            text = chr.ToString();
                    }

                    column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, text).CssClass = "AnswerPatternQuestionParagraph";
                }
                else
                    column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "");
            }

            // A choice part adds one line to the column's count.
            _lines += 1;
        }

        /// <summary>
        /// Writes a 10-cell-wide value cell next to the question number. In answer-pattern mode it
        /// is an empty box to fill in. Otherwise it lists every expected value, joined by "; ".
        /// </summary>
        private void RenderQuestionPartValue(QuestionPartValue qpv, int questionNr, int subQuestionNr)
        {
            TableRow row;
            RowColumn column;

            List<string> correctAnswers = new List<string>();

            RenderQuestionPartBase(questionNr, subQuestionNr, out row, out column);

            // span the value box content across 10 columns
            column = row.AddColumn(null, "40%");
            column.ColSpan = "10";

            if (_mode == MODE_ANSWER_PATTERN)
            {
                column.CssClass = "AnswerPatternValueQuestionBox";
                column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");
            }
            else
            {
                StringBuilder resultText = new StringBuilder();

                foreach (AnswerSpecification spec in qpv.AnswerSpecifications)
                {
                    if (spec is AnswerValueSpecification)
                    {
                        AnswerValueSpecification valueSpec = (AnswerValueSpecification)spec;

                        if (valueSpec.Answer is AnswerValueText)
                        {
                            AnswerValueText textAnswer = (AnswerValueText)valueSpec.Answer;

                            if (resultText.Length > 0)
                                resultText.Append("; ");

                            resultText.Append(textAnswer.GetText(LanguageId));
                            correctAnswers.Add(textAnswer.GetText(LanguageId));
                        }
                        else if (valueSpec.Answer is AnswerValueNumber)
                        {
                            AnswerValueNumber numberAnswer = (AnswerValueNumber)valueSpec.Answer;

                            if (resultText.Length > 0)
                                resultText.Append("; ");

                            // A number range whose bounds are equal prints as one value, for
                            // example "5". Otherwise it prints as "3 - 7".
                            if (numberAnswer.LowerBound == numberAnswer.UpperBound)
                                resultText.Append(numberAnswer.LowerBound);
                            else
                                resultText.Append(numberAnswer.LowerBound).Append(" - ").Append(numberAnswer.UpperBound);
                        }
                        else if (valueSpec.Answer is AnswerValueDate)
                        {
                            AnswerValueDate dateAnswer = (AnswerValueDate)valueSpec.Answer;

                            if (resultText.Length > 0)
                                resultText.Append("; ");

                            // Only the lower bound of a date answer is printed, formatted with the
                            // print options' date format.
                            resultText.Append(dateAnswer.LowerBound.ToString(Options.DateFormat));
                            correctAnswers.Add(dateAnswer.LowerBound.ToString(Options.DateFormat));
                        }
                    }
                }

                ColumnParagraph paragraph = column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, resultText.ToString());
                column.CssClass = "AnswerPatternQuestionColumn";
                paragraph.CssClass = "AnswerPatternQuestionParagraph";
            }
        }

        /// <summary>
        /// Writes a 10-cell-wide cell for an open question. In answer-pattern mode it is an empty
        /// box. Otherwise it shows the model answer, the key words and the minimum word count taken
        /// from the first answer specification.
        /// </summary>
        private void RenderQuestionPartOpen(QuestionPartOpen qpo, int questionNr, int subQuestionNr)
        {
            TableRow row;
            RowColumn column;

            RenderQuestionPartBase(questionNr, subQuestionNr, out row, out column);

            // span the open box content across 10 columns
            column = row.AddColumn(null, "40%");
            column.ColSpan = "10";

            if (_mode == MODE_ANSWER_PATTERN)
            {
                column.CssClass = "AnswerPatternOpenQuestionBox";
                column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");
            }
            else
            {
                String answerText = String.Empty;

                // Only the first specification is used, and only when it is an open-answer
                // specification. Otherwise the cell is left without content.
                if (qpo.AnswerSpecifications.Count > 0 && qpo.AnswerSpecifications[0] is AnswerOpenSpecification)
                {
                    AnswerOpenSpecification answerSpec = (AnswerOpenSpecification)qpo.AnswerSpecifications[0];
                    // The cast assumes that the open specification's answer is a text value; any
                    // other answer type throws InvalidCastException here.
                    answerText = ((AnswerValueText)answerSpec.Answer).GetText(LanguageId);

                    column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        String.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.AnswerText"), answerText)).CssClass =
                        "AnswerPatternQuestionParagraph";

                    column.CssClass = "AnswerPatternQuestionColumn";
                    column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        String.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.KeyWords"),
                        answerSpec.KeyWords.GetText(LanguageId).Replace(AnswerOpenSpecification.KeyWordsSeparator, ','))).CssClass =
                        "AnswerPatternQuestionParagraph";
                    column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        String.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.MinWordCount"),
                        answerSpec.MinWordCount)).CssClass =
                        "AnswerPatternQuestionParagraph";

                }
            }
        }

        #region Title pages

        /// <summary>
        /// Builds the session cover page: the test title, a blank form for name, division and
        /// miscellaneous details, and a results table. The results table lists each topic, or each
        /// subject group with its topics and a sum, with its question count and an empty percentage
        /// cell to fill in by hand. Progress is reported per topic or per group.
        /// </summary>
        private void RenderAnswerPatternTitlePage(TestSession session, LongTermOperationFeedbackDelegate feedback, bool isInLearnerView)
        {
            PageColumn column;
            DocumentPage page = AddPage();
            page.CssClass = "AnswerPatternTitlePage";
            column = page.AddColumn(1);
            column.CssClass = "AnswerPatternTitlePageColumn";

            // Title
            column.AddParagraph(ParagraphTable.FORMAT_HEADING2, _test.TitleForLearners).CssClass = "AnswerPatternTitle";

            ColumnParagraph paragraph;
            ParagraphTable table;

            // User data table
            paragraph = column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "");
            paragraph.CssClass = "AnswerPatternUserData";
            // The user-data table is laid out as four cells per row (label, field, label, field),
            // which is why the name field spans 3 cells and spacer rows span 4.
            table = paragraph.AddTable("100%", "", "2mm", "2mm");
            table.CssClass = "AnswerPatternUserDataTable";

            RowColumn column2;

            TableRow row = table.AddRow("center");
            column2 = row.AddColumn("left", null);
            column2.CssClass = "AnswerPatternUserDataTableNameText";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, ResourceStringWithSeparator("PrintAnswerPattern.TitlePageName"));
            column2 = row.AddColumn("left", null);
            column2.CssClass = "AnswerPatternUserDataTableNameField";
            column2.ColSpan = "3";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");

            column2 = table.AddRow("center").AddColumn("center", null);
            column2.ColSpan = "4";
            column2.AddParagraph("", "&nbsp;");

            row = table.AddRow("center");
            column2 = row.AddColumn("left", null);
            column2.CssClass = "AnswerPatternUserDataTableDepText";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, ResourceStringWithSeparator("AdminTool.General.Caption.Division"));
            column2 = row.AddColumn("left", null);
            column2.CssClass = "AnswerPatternUserDataTableDepField";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");

            column2 = row.AddColumn("left", null);
            column2.CssClass = "AnswerPatternUserDataTableOtherText";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, ResourceStringWithSeparator("PrintAnswerPattern.TitlePageMisc"));
            column2 = row.AddColumn("left", null);
            column2.CssClass = "AnswerPatternUserDataTableOtherField";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");

            // Results table
            paragraph = column.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "");
            paragraph.CssClass = "AnswerPatternResults";
            table = paragraph.AddTable(null, null, null, null);
            table.CssClass = "AnswerPatternResultsTable";

            // Two layouts are supported. Total mode lists one row per topic. BySubjectGroup mode
            // nests the topics under their group. Any other calculation mode leaves the results
            // table with only the trailing blank row.
            if (session.ResultCalculationMode == TestSession.TestResultCalulcationMode.Total)
            {
                Dictionary<Guid, int> topicQuestions = session.GetTopicsQuestionCount();
                Dictionary<Guid, int> topicCorrects = session.GetTopicsCorrectQuestionCount();

                int count = 0;
                int max = topicQuestions.Count;
                foreach (Guid key in topicQuestions.Keys)
                {
                    QuestionCategory category = DataLayer.GetQuestionCategory(key, new SerializeOptions());
                    String topicName = String.Empty;
                    if (category != null)
                        topicName = category.Name.GetText(LanguageId);

                    row = table.AddRow("center");
                    row.CssClass = "AnswerPatternResultRow";
                    column2 = row.AddColumn("left", "65%");
                    column2.CssClass = "AnswerPatternTopicColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, topicName);

                    column2 = row.AddColumn("right", "25%");
                    column2.CssClass = "AnswerPatternQuestionsColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        String.Format(ResourceString("PrintAnswerPattern.Questions"), "", topicQuestions[key]));

                    column2 = row.AddColumn("right", "10%");
                    column2.CssClass = "AnswerPatternPercentageColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "%");

                    ++count;
                    if (feedback != null)
                        feedback(this, false, 100 * count / max, null, null);
                }
            }
            else if (session.ResultCalculationMode == TestSession.TestResultCalulcationMode.BySubjectGroup)
            {
                List<Guid> subjectGroups = session.GetSubjectGroups();
                Dictionary<Guid, Guid> topicsSubjectGroups = session.GetTopicsSubjectGroups();

                Dictionary<Guid, int> topicQuestions = session.GetTopicsQuestionCount();
                Dictionary<Guid, int> topicCorrects = session.GetTopicsCorrectQuestionCount();

                int count = 0;
                int max = subjectGroups.Count;
                // Each group gets a header row, one row per topic mapped to that group, a sum row
                // adding up those topics' question counts, and a spacer row. For example, topics
                // with 4 and 6 questions in one group give a sum of 10.
                foreach (Guid key in subjectGroups)
                {
                    int questionCount = 0;

                    QuestionCategory category = DataLayer.GetQuestionCategory(key, new SerializeOptions());
                    String topicName = String.Empty;
                    if (category != null)
                        topicName = category.Name.GetText(LanguageId);

                    row = table.AddRow("center");
                    row.CssClass = "AnswerPatternResultRow";
                    column2 = row.AddColumn("left", "65%");
                    column2.CssClass = "AnswerPatternTopicColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        ResourceString((isInLearnerView ? "Learner.Test.TopicGroup" : "AdminTool.Test.TopicGroup")) + " " + topicName + ":");

                    // Topics are matched to the group through the topic-to-group map. The indexer
                    // throws KeyNotFoundException for a topic that has no entry in that map.
                    foreach (Guid k in topicQuestions.Keys)
                    {
                        if (topicsSubjectGroups[k] == key)
                        {
                            questionCount += topicQuestions[k];

                            category = DataLayer.GetQuestionCategory(k, new SerializeOptions());
                            topicName = String.Empty;
                            if (category != null)
                                topicName = category.Name.GetText(LanguageId);

                            row = table.AddRow("center");
                            row.CssClass = "AnswerPatternResultRow";
                            column2 = row.AddColumn("left", "65%");
                            column2.CssClass = "AnswerPatternTopicColumn";
                            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, topicName);

                            column2 = row.AddColumn("right", "25%");
                            column2.CssClass = "AnswerPatternQuestionsColumn";
                            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                                String.Format(ResourceString("PrintAnswerPattern.Questions"), "", topicQuestions[k]));
                            column2 = row.AddColumn("right", "10%");
                            column2.CssClass = "AnswerPatternPercentageColumn";
                            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "%");
                        }
                    }

                    row = table.AddRow("center");
                    row.CssClass = "AnswerPatternResultRow";
                    column2 = row.AddColumn("left", "65%");
                    column2.CssClass = "AnswerPatternTopicColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        ResourceString((isInLearnerView ? "Learner.Test.Sum" : "AdminTool.Test.Sum")) + ":");

                    column2 = row.AddColumn("right", "25%");
                    column2.CssClass = "AnswerPatternQuestionsColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH,
                        String.Format(ResourceString("PrintAnswerPattern.Questions"), "", questionCount));
                    column2 = row.AddColumn("right", "10%");
                    column2.CssClass = "AnswerPatternPercentageColumn";
                    column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "%");

                    column2 = table.AddRow("center").AddColumn("center", null);
                    column2.ColSpan = "4";
                    column2.AddParagraph("", "&nbsp;");

                    ++count;
                    if (feedback != null)
                        feedback(this, false, 100 * count / max, null, null);
                }
            }

            // Column of empty space at the end
            column2 = table.AddRow("center").AddColumn("center", null);
            column2.ColSpan = "3";
            column2.AddParagraph(ParagraphTable.FORMAT_PARAGRAPH, "&nbsp;");
        }

        /// <summary>
        /// Passes the session, options and user to TestResultsRendering, which writes its output
        /// directly to the supplied writer, with only statistics enabled among the boolean
        /// switches.
        /// </summary>
        private void RenderTestResults(TestSession session, TextWriter w, bool isInLearnerView)
        {
            TestResultsRendering renderer = new TestResultsRendering(_dataLayer);
            renderer.RenderResults(session, w, Options,
                AppUser, true/*Show statistics*/, false, false, false, false);
        }

        /// <summary>
        /// Opens a new page holding the test title and the part title. A part number of 0 uses the
        /// current RenderingTitle instead, and the chosen title is kept in _partTitle as the header
        /// for the part's later pages.
        /// </summary>
        private void RenderEvaluationPatternTitlePage(int partNr)
        {
            PageColumn column = AddPage().AddColumn(1);
            column.AddParagraph(ParagraphTable.FORMAT_HEADING2, _test.TitleForLearners).CssClass = "EvaluationPatternTitle";
            _partTitle = partNr > 0 ? String.Format(ResourceString("PrintEvaluationPattern.PartTitle"), partNr) : RenderingTitle;
            column.AddParagraph(ParagraphTable.FORMAT_HEADING3, _partTitle).CssClass = "EvaluationPatternPartTitle";
        }

        /// <summary>
        /// Same layout as the evaluation title page, but it uses the answer-pattern part-title
        /// resource for numbered parts.
        /// </summary>
        private void RenderAnswerPatternTitlePage(int partNr)
        {
            PageColumn column = AddPage().AddColumn(1);
            column.AddParagraph(ParagraphTable.FORMAT_HEADING2, _test.TitleForLearners).CssClass = "EvaluationPatternTitle";
            _partTitle = partNr > 0 ? String.Format(ResourceString("PrintAnswerPattern.PartTitle"), partNr) : RenderingTitle;
            column.AddParagraph(ParagraphTable.FORMAT_HEADING3, _partTitle).CssClass = "EvaluationPatternPartTitle";
        }

        #endregion

        /// <summary>
        /// Opens the next answer column and a fresh table in it, resetting the line count. It adds
        /// a page when no column has been started yet or when the page's columns are used up. For
        /// example, with 2 columns per page the calls give page 1 column 1, page 1 column 2, then
        /// page 2 column 1.
        /// </summary>
        private void NextColumn()
        {
            if (_columnIndex <= 0 || _columnIndex >= _test.ColumnsPerPrintPage)
            {
                // Each continuation page carries the current part title as its header.
                AddPage().Header = _partTitle;
                _columnIndex = 0;
            }

            ++_columnIndex;
            _lines = 0;

            // Every column is sized using the test's columns-per-page setting, and all following
            // rows go into the table created here until the next call.
            ColumnParagraph paragraph = CurrentPage.AddColumn(_test.ColumnsPerPrintPage).AddParagraph("", "");
            _currentTable = paragraph.AddTable("100%", "0", "0", "2");
            _currentTable.CssClass = "AnswerPatternTable";
        }

        #region Get answer number

        /// <summary>
        /// Raises answerCount to the largest number of options found in any choice part of the
        /// question, including nested sub-questions. For example, parts with 3 and 5 options, plus
        /// a sub-question with 7 options, give 7. The value is only ever raised, so the same
        /// variable can be passed in for many questions.
        /// </summary>
        private void GetAnswerCount(Question q, ref int answerCount)
        {
            int cnt = 0;
            foreach (QuestionElement questionElement in q.QuestionElements)
            {
                int count = 0;

                if (questionElement is QuestionPartChoice)
                {
                    foreach(AnswerPartChoice ap in ((QuestionPartChoice)questionElement).AnswerParts)
                    {
                        ++count;
                    }
                }

                // Sub question
                if (questionElement is Question)
                {
                    // Passing cnt by reference lets the nested question raise the running maximum
                    // for this question directly.
                    GetAnswerCount((Question)questionElement, ref cnt);
                }

                // Keep track of the highest amount of questions available
                if (cnt < count)
                    cnt = count;
            }

            if (answerCount < cnt)
                answerCount = cnt;
        }
        #endregion
    }
}
