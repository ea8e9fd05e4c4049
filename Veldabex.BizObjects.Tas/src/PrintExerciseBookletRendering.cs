/*
 * Lays out an exercise booklet for one test session as pages of columns. RenderTestSession walks
 * the session parts and calls RenderTestSessionPart for each one. RenderTestSessionPart measures
 * each question's height and picks a page and column for it before RenderQuestion and
 * RenderSubQuestion write the header, the text and the answer parts, recursing into nested
 * questions. The parent's Mode picks the output: a plain booklet with blank answer lines, a
 * questions-only listing with category metadata and solutions, or a learner-solutions view that
 * also marks the learner's answers and opens with a results page. Layout progress lives in fields
 * shared by all these methods, and _test is only set while RenderTestSession runs.
 */
using System;
using System.Text;
using System.IO;

using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.DataLayers;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Renders page(s) content containing the test pager
    /// </summary>
    public partial class PrintExerciseBookletRendering : PrintRendering
    {
        /// <summary>
        /// Mode values compared with _parent.Mode. Any other mode value, such as the plain booklet,
        /// gets a title block per part and blank answer lines, while these two modes print
        /// solutions instead.
        /// </summary>
        private const int ModeTestQuestionsOnly = 1;
        private const int ModeTestLearnerSolutions = 3;

        /// <summary>
        /// Supplies Mode, LanguageId and category lookup; most rendering branches read its Mode.
        /// </summary>
        private PrintTestRendering _parent;

        private int LanguageId { get { return _parent.LanguageId; } }
        /// <summary>
        /// Set only for the length of RenderTestSession; the part renderer reads its column count
        /// and title from it.
        /// </summary>
        private Test _test;
        /// <summary>
        /// Part heading shown on the title block: the numbered part title, or the rendering title
        /// when the session has a single part.
        /// </summary>
        private string _partTitle;

        /// <summary>
        /// Count of columns already opened on the current page. A value of 0, or one above the
        /// column count, makes the next question start a new page.
        /// </summary>
        private int _columnIndex;
        /// <summary>
        /// Running question number across all parts of the session. It is reset only in
        /// RenderTestSession and is also used to build "question.subquestion" labels.
        /// </summary>
        private int _questionNr;
        /// <summary>
        /// Last topic heading written. It carries over between parts, so a heading is repeated only
        /// when the topic Id changes.
        /// </summary>
        private QuestionCategoryTopic _currentQuestionTopic;

        /// <summary>
        /// Gets or sets the data layer.
        /// </summary>
        /// <value>The data layer.</value>
        public DataLayer DataLayer { get => _dataLayer; set => _dataLayer = value; }

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent"></param>
        public PrintExerciseBookletRendering(PrintTestRendering parent) : base(parent)
        {
            _parent = parent;
        }

        #endregion

        /// <summary>
        /// Renders the content for this object and writes log messages to feedback delegate.
        /// </summary>
        /// <param name="testSession"></param>
        /// <param name="test"></param>
        /// <param name="feedback"></param>
        /// <param name="isInLearnerView"></param>
        public void RenderTestSession(TestSession testSession, Test test, LongTermOperationFeedbackDelegate feedback, bool isInLearnerView)
        {
            // A missing session or test produces no pages and no feedback calls.
            if (testSession == null || test == null)
                return;

            _test = test;

            //Title of the rendering
            RenderingTitle = ResourceString("PrintExerciseBooklet.Title");


            // In learner-solutions mode the first page holds the learner's results as HTML from
            // TestResultsRendering, placed in a single column ahead of the question pages.
            if (_parent.Mode == ModeTestLearnerSolutions)
            {
                StringBuilder sb = new StringBuilder();
                StringWriter w = new StringWriter(sb);
                TestResultsRendering renderResults = new TestResultsRendering(_dataLayer);
                renderResults.RenderResults(testSession, w, Options, AppUser, true, false, false, false, false);

                AddPage().AddColumn(1).AddParagraph("", sb.ToString());
            }

            // Numbering restarts for each rendered session, so question numbers run on from one
            // part to the next instead of restarting per part.
            _questionNr = 0;
            int partIdx = 0;
            foreach (TestSessionPart part in testSession.Parts)
            {
                // Progress text is built before partIdx is incremented below, so partIdx + 1 is
                // the number of the part about to be rendered, e.g. "part 2 of 3".
                StringBuilder progressMsg = new StringBuilder();
                progressMsg.Append(AppUser.ResourceString("Print.ProgressbarPrepare"));
                progressMsg.AppendFormat(" " + AppUser.ResourceString("PrintExerciseBooklet.PartTitle"), (partIdx + 1).ToString());
                progressMsg.AppendFormat(" " + AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());

                if (feedback != null)
                    feedback(this, false, 0, progressMsg.ToString(), null);

                //Render answers
                RenderTestSessionPart(part, testSession.Parts.Count > 1 ? ++partIdx : 0, feedback);
            }

            // Cleared so the part renderer cannot run later against a stale test.
            _test = null;
        }

        /// <summary>
        /// Renders a part of a test session
        /// </summary>
        /// <param name="part"></param>
        /// <param name="partNr"></param>
        /// <param name="feedback"></param>
        private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback)
        {
            // Local break flags; they are recomputed for each question below.
            bool PageBreak = true;
            bool ColumnBreak = true;

            if (part == null)
                return;

            //Title for Test Session Part
            if (_parent == null || (_parent.Mode != ModeTestQuestionsOnly && _parent.Mode != ModeTestLearnerSolutions))
            {
                // Each part's title block restarts page numbering: automatic numbering off and
                // counting from page 1.
                AutoPageNumbers = false;
                PageNumber = 0;
                FirstPageNr = 1;
                PageColumn column = AddPage().AddColumn(1);
                column.AddParagraph("H2", _test.TitleForLearners).CssClass = "ExerciseBookletTitle";
                //Title for the part
                _partTitle = (partNr > 0) ? String.Format(ResourceString("PrintExerciseBooklet.PartTitle"), partNr) : RenderingTitle;
                column.AddParagraph("H3", _partTitle).CssClass = "ExerciseBookletPartTitle";
                column.AddParagraph("P", ResourceString("PrintExerciseBooklet.PartNotes")).CssClass = "ExerciseBookletPartNotes";
            }

            // Starting at 0 makes the first question of each part open a fresh page.
            _columnIndex = 0;
            // Content height still free in the current column.
            float ColumnRest = 0f;

            // Questions-only output is forced to one column per page, which changes the test
            // object's setting itself.
            if (_parent.Mode == ModeTestQuestionsOnly)
                _test.ColumnsPerPrintPage = 1;

            // Column width is the row width minus a 10-unit gap between neighbouring columns,
            // split evenly: a row width of 600 with two columns gives (600 - 10) / 2 = 295.
            _renderWidth = (PrintOptions.PrintPageRowWidth - (_test.ColumnsPerPrintPage - 1) * 10) / _test.ColumnsPerPrintPage;


            int rowOffsetSqi = 0;
            // rowOffsetSqi counts every session question, locked ones included, so the progress
            // percentage still reaches 100.
            foreach (TestSessionQuestion sqi in part.SessionQuestions)
            {
                rowOffsetSqi += 1;
                //Get question
                Question question = sqi.Question;

                // Locked questions are left out of the print and use up no question number, but
                // still report progress.
                if (question.LockedForPrinting)
                {
                    if (feedback != null)
                        feedback(this, false, (100 * rowOffsetSqi) / part.GetSessionQuestionsCount(), null, null);
                    continue;
                }

                // Page-break case: nothing opened yet on this page, or all its columns used.
                if (_columnIndex <= 0 || _columnIndex > _test.ColumnsPerPrintPage)
                {
                    PageBreak = true;
                    ColumnBreak = true;
                    ColumnRest = Options.PageContentHeight;
                }
                else
                {
                    PageBreak = false;
                    ColumnBreak = false;
                }

                // Looks up the question's topic; a topic heading is only printed when it differs
                // from the last one written.
                QuestionCategoryTopic qct = _parent.FindQuestionCategoryTopic(_dataLayer, question);

                // The height includes room for a topic heading only when one will be printed
                // before this question.
                float height = MeasureQuestion(question, (qct != null && (_currentQuestionTopic == null || _currentQuestionTopic != qct)));

                // Set unconditionally, so every printed question starts in a column of its own.
                ColumnBreak = true;
                // A question that fits within one page's combined column height, and is not
                // already starting a new page, is checked against the room left. With a content
                // height of 800 and two columns, a 900-high question is moved to a new page, while
                // a 1700-high one skips this check and is simply placed.
                if (height < Options.PageContentHeight * _test.ColumnsPerPrintPage && !PageBreak)
                {
                    float maxHeight = (ColumnBreak ? Options.PageContentHeight : (ColumnRest + Options.PageContentHeight * (_test.ColumnsPerPrintPage - CurrentPage.CurrentColumn.ColumnNr)));
                    // Too tall for the room left: the remaining columns get blank placeholders and
                    // the question moves to a fresh page.
                    if (height > maxHeight)
                    {
                        //Fill up the current page with empty columns so that this question is printed on a new page.
                        FillCurrentPageWithMissingColumns();
                        PageBreak = true;
                    }
                }

                // A new page is needed for a forced break, or when a new column is wanted but all
                // columns of the current page are in use.
                if (PageBreak || (ColumnBreak && _columnIndex >= _test.ColumnsPerPrintPage))
                {
                    AddPage().CssClass = "ExerciseBookletPage";
                    _columnIndex = 0;
                    ColumnBreak = true;
                }

                // Opens the next column and marks it as fully free.
                if (ColumnBreak)
                {
                    _columnIndex++;
                    CurrentPage.AddColumn(_test.ColumnsPerPrintPage);
                    ColumnRest = Options.PageContentHeight;
                }

                // In questions-only mode the test title heads the first question of the part.
                if (rowOffsetSqi == 1 && _parent != null && _parent.Mode == ModeTestQuestionsOnly)
                    CurrentPage.CurrentColumn.AddParagraph("H4", _test.TitleForLearners).CssClass = "ExerciseBookletQuestionTopic";

                if (qct != null)
                {
                    // Topics are compared by Id here, so an equal topic loaded as a different
                    // object does not repeat the heading.
                    if (_currentQuestionTopic == null || _currentQuestionTopic.Id != qct.Id)
                    {
                        _currentQuestionTopic = qct;
                        CurrentPage.CurrentColumn.AddParagraph("H4", qct.Name.GetText(LanguageId)).CssClass = "ExerciseBookletQuestionTopic";
                    }
                }

                // Questions-only mode adds an information row with the question's category path
                // and its key categories above the question.
                if (_parent != null && _parent.Mode == ModeTestQuestionsOnly)
                {
                    QuestionCategorySeminar seminar = null;
                    QuestionCategoryTopic topic = null;
                    // The question's direct parent category is used only when it is a learning
                    // target; the walks below then depend on it.
                    QuestionCategoryLearningTarget learningTarget = _dataLayer.GetQuestionParentCategory(question.Id) as QuestionCategoryLearningTarget;

                    if (learningTarget != null)
                    {
                        QuestionCategory category = _dataLayer.GetSingleQuestionCategory(learningTarget.ParentId);
                        // Climbs parent links until a topic is reached or the chain ends, in which
                        // case topic stays null.
                        while (category != null && !(category is QuestionCategoryTopic))
                            category = _dataLayer.GetSingleQuestionCategory(category.ParentId);

                        topic = category as QuestionCategoryTopic;
                    }

                    if (topic != null)
                    {
                        QuestionCategory category = _dataLayer.GetSingleQuestionCategory(topic.ParentId);
                        // Same upward walk from the topic to the enclosing seminar.
                        while (category != null && !(category is QuestionCategorySeminar))
                            category = _dataLayer.GetSingleQuestionCategory(category.ParentId);

                        seminar = category as QuestionCategorySeminar;
                    }

                    // Key categories are the children of the user's special flat category; each
                    // child that contains this question adds its markup-stripped name, joined by
                    // line breaks.
                    QuestionCategory allKeysCategory = _dataLayer.GetSpecialQuestionCategory(AppUser.MandantId, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory, AppUser.UserId);
                    string keysString = "";
                    if (allKeysCategory != null)
                    {
                        foreach (QuestionCategory category in allKeysCategory.Children)
                        {
                            if (category.ContainsQuestionId(question.Id, false) == null)
                                continue;

                            if (keysString != "")
                                keysString += "<br/>";
                            keysString += category.Name.GetText(LanguageId, HtmlStringTools.EStripType.Strip_Markup, true);
                        }
                    }

                    string questionMetaDataString = string.Empty;
                    // The seminar and learning-target text appears only when all three categories
                    // were found; otherwise the row carries only the key names.
                    if (seminar != null && topic != null && learningTarget != null)
                    {
                        questionMetaDataString += ResourceStringWithSeparator("lblSeminar") + " " + seminar.Name.GetText(LanguageId, true) + " + ";
                        questionMetaDataString += ResourceString("capLearningTargetName") + ": " + learningTarget.Name.GetText(LanguageId, true);
                    }

                    // The row is written even when both strings are empty.
                    ColumnParagraph pg = CurrentPage.CurrentColumn.AddParagraph("", questionMetaDataString + " " + keysString);
                    pg.CssClass = "ExerciseBookletInformationRow";
                }

                // The number is advanced before rendering, so RenderQuestion and the answer labels
                // see this question's own number.
                RenderQuestion(question, ++_questionNr);

                // A question taller than a page is treated as having started in an empty column
                // before its height is subtracted.
                if (height > Options.PageContentHeight)
                    ColumnRest = Options.PageContentHeight;

                ColumnRest -= height;

                // Progress percentage is the integer share of questions handled so far: 3 of 12
                // gives 25.
                if (feedback != null)
                    feedback(this, false, (100 * rowOffsetSqi) / part.GetSessionQuestionsCount(), null, null);
            }

            //Fill up the current page with empty columns
            FillCurrentPageWithMissingColumns();
        }

        /// <summary>
        /// Adds placeholder columns holding a non-breaking space until the page has
        /// ColumnsPerPrintPage columns. With three columns and _columnIndex at 1, it adds two. It
        /// leaves _columnIndex at the column count.
        /// </summary>
        private void FillCurrentPageWithMissingColumns()
        {
            while (_columnIndex < _test.ColumnsPerPrintPage)
            {
                _columnIndex++;
                CurrentPage.AddColumn(_test.ColumnsPerPrintPage).AddParagraph("P", "&nbsp;");
            }
        }

        /// <summary>
        /// Estimates a question's printed height in the current column width, matching the parts
        /// that RenderQuestion writes.
        /// </summary>
        private float MeasureQuestion(Question q, bool renderTopic)
        {
            // In learner-solutions mode the height is taken from a copy reloaded through the data
            // layer, the same content RenderQuestion prints in that mode.
            if (_parent != null && _parent.Mode == ModeTestLearnerSolutions)
                q = _dataLayer.GetQuestion(q.Id, new SerializeOptions());

            float height = 0f;
            // A topic heading is counted as two sample text lines plus top and bottom cell
            // padding.
            if (renderTopic)
                height += 2 * ac.MeasureHtmlTextHeight("Topic", _renderWidth) + _renderCellPadding + _renderCellPadding;

            // A one-line sample stands for the question-number header row.
            height += ac.MeasureHtmlTextHeight("1 2", _renderWidth) + _renderCellPadding + _renderCellPadding;
            height += MeasureLayoutableElements(q.LayoutableElements, LanguageId, _renderWidth);

            height += MeasureSubQuestion(q);
            return height;
        }

        /// <summary>
        /// Adds the height of a question's elements and recurses into nested questions. Choice
        /// answers are measured at 80% of the column width plus padding each; value parts count one
        /// line plus padding; open parts only count their own layout elements.
        /// </summary>
        private float MeasureSubQuestion(Question q)
        {
            float height = 0f;

            foreach (QuestionElement pt in q.QuestionElements)
            {
                height += MeasureLayoutableElements(pt.LayoutableElements, LanguageId, _renderWidth);

                if (pt is Question)
                    height += MeasureSubQuestion((Question)pt);
                else if (pt is QuestionPartChoice)
                {
                    foreach (AnswerPartChoice apc in ((QuestionPartChoice)pt).AnswerParts)
                    {
                        height += MeasureLayoutableElements(apc.LayoutableElements, LanguageId, (float)(_renderWidth * 0.8));
                        height += _renderCellPadding;
                    }
                }
                else if (pt is QuestionPartValue)
                {
                    height += ac.MeasureHtmlTextHeight("_", _renderWidth);
                    height += _renderCellPadding;
                }
            }
            return height;
        }

        /// <summary>
        /// Writes a header table with the running number on the left and the question's
        /// NumberSuffix on the right, each taking half the width. It then writes the question text,
        /// all sub-elements and a spacer paragraph.
        /// </summary>
        private void RenderQuestion(Question q, int questionNr)
        {
            ColumnParagraph pg = CurrentPage.CurrentColumn.AddParagraph("", "");
            ParagraphTable table = pg.AddTable(null, null, null, null);
            table.CssClass = "ExerciseBookletQuestionNrCell";
            TableRow row = table.AddRow("center");

            RowColumn rc = row.AddColumn("left", "50%");
            rc.CssClass = "ExerciseBookletQuestionNr";
            rc.AddParagraph("", "&nbsp;" + questionNr.ToString());

            RowColumn rc1 = row.AddColumn("right", "50%");
            rc1.CssClass = "ExerciseBookletQuestionID";
            rc1.AddParagraph("", q.NumberSuffix.ToString() + "&nbsp;");

            Question tmpQuestion = null;
            // The learner-solutions view prints text from a freshly loaded copy of the question,
            // while structure and answers still come from q.
            if (_parent != null && _parent.Mode == ModeTestLearnerSolutions)
                tmpQuestion = _dataLayer.GetQuestion(q.Id, new SerializeOptions());
            RenderLayoutableElements(tmpQuestion != null ? tmpQuestion.LayoutableElements : q.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");

            // Sub-question counter shared by reference through the whole recursive render of this
            // question.
            int subQN = 0;
            RenderSubQuestion(q, q, 0, ref subQN);

            CurrentPage.CurrentColumn.AddParagraph("P", "&nbsp;").CssClass = "ExerciseBookletSpacing";
        }

        /// <summary>
        /// Renders each element of q in order. subQ is above zero only for nested questions; their
        /// text copy is then taken from the matching element of the parent copy instead of a fresh
        /// load.
        /// </summary>
        private void RenderSubQuestion(Question q, Question parent, int subQ, ref int subQuestionNr)
        {
            // With exactly one element the counter is not advanced, so at the top level no "n.m:"
            // label is printed.
            bool singleSubQuestion = (q.QuestionElements.Count == 1);
            Question tmpQuestion = null;
            if (_parent != null && _parent.Mode == ModeTestLearnerSolutions)
                tmpQuestion = _dataLayer.GetQuestion(q.Id, new SerializeOptions());

            if (subQ > 0)
                tmpQuestion = (Question)GetQuestionElement(parent, q.Id);

            foreach (QuestionElement pt in q.QuestionElements)
            {
                // Falls back to the element itself when no copy of the question was obtained.
                QuestionElement tmpElement = (tmpQuestion != null) ? GetQuestionElement(tmpQuestion, pt.Id) : pt;
                //To display the content of the strip, the QuestionElement is needed.
                if (q.Type != Question.QuestionType.Cloze && q.Type != Question.QuestionType.ClozePulldown)
                    RenderLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");

                // For pulldown cloze questions the choice list is framed by the element's first
                // and last layout elements. For other types the choice list follows the full
                // element text written just above.
                if (pt is QuestionPartChoice)
                {
                    QuestionPartChoice qpc = (QuestionPartChoice)pt;

                    // Single choice means exactly one selectable answer outside MultipleChoice
                    // questions; it selects letter labels and round-bracket marking.
                    bool singleChoice = (qpc.SelectableAnswers == 1 && (q.Type != Question.QuestionType.MultipleChoice));
                    if (q.Type == Question.QuestionType.ClozePulldown)
                    {
                        RenderFirstLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                        RenderQuestionPartChoice(qpc, (tmpQuestion != null) ? tmpQuestion : q, singleChoice, !singleSubQuestion ? ++subQuestionNr : subQuestionNr);
                        RenderLastLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                    }
                    else
                        RenderQuestionPartChoice(qpc, (tmpQuestion != null) ? tmpQuestion : q, singleChoice, !singleSubQuestion ? ++subQuestionNr : subQuestionNr);
                }
                else if (pt is QuestionPartValue)
                {
                    // Value-type questions put the answer blank in its own table. Other types
                    // append it to the current paragraph, inline with cloze text.
                    bool valueQuestion = (q.Type == Question.QuestionType.Value);

                    if (q.Type == Question.QuestionType.Cloze)
                    {
                        RenderFirstLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                        QuestionPartValue qpv = (QuestionPartValue)pt;
                        RenderQuestionPartValue(qpv, !singleSubQuestion ? ++subQuestionNr : subQuestionNr, valueQuestion);
                        RenderLastLayoutableElements(tmpElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
                    }
                    else
                    {
                        QuestionPartValue qpv = (QuestionPartValue)pt;
                        RenderQuestionPartValue(qpv, !singleSubQuestion ? ++subQuestionNr : subQuestionNr, valueQuestion);
                    }
                }
                else if (pt is QuestionPartOpen)
                {
                    QuestionPartOpen qpo = (QuestionPartOpen)pt;
                    RenderQuestionPartOpen(qpo, !singleSubQuestion ? ++subQuestionNr : subQuestionNr);
                }
                else if (pt is Question)
                {   //AR1054 Print subquestion
                    // A nested question bumps both the nested level marker and the shared label
                    // counter before its own elements are rendered.
                    subQ++;
                    subQuestionNr++;
                    RenderSubQuestion((Question)pt, (tmpQuestion != null) ? tmpQuestion : q, subQ, ref subQuestionNr);
                }
            }
        }

        /// <summary>
        /// Writes one small table per answer part, headed on the first part by the
        /// "question.subquestion" label when subQuestionNr is above zero.
        /// </summary>
        private void RenderQuestionPartChoice(QuestionPartChoice qpc, Question tmpQuestion, bool singleChoice, int subQuestionNr)
        {
            int ansPartIdx = 0;
            foreach (AnswerPartChoice ansPart in qpc.AnswerParts)
            {
                ansPartIdx++;
                ColumnParagraph tmpColParagraph = CurrentPage.CurrentColumn.AddParagraph("", "");
                ParagraphTable tmpTable = tmpColParagraph.AddTable("100%", null, null, null);

                if (subQuestionNr > 0 && ansPartIdx == 1)
                {
                    RowColumn subQuestionCell = tmpTable.AddRow("top").AddColumn("left", "100%");
                    subQuestionCell.CssClass = "ExerciseBookletAnswerNr";
                    subQuestionCell.AddParagraph("", String.Format("{0}.{1}:", _questionNr, subQuestionNr));
                }

                string highlightAnswer = string.Empty;
                bool isCorrectAnswer = false;
                bool isPossibleAnswerGiven = false;

                // Only the questions-only and learner-solutions modes look up the correct answer.
                // The plain booklet leaves every option unmarked.
                if (_parent != null)
                {
                    if (_parent.Mode == ModeTestQuestionsOnly ||
                        _parent.Mode == ModeTestLearnerSolutions)
                    {
                        //Determine whether the answer part is the correct one
                        foreach (AnswerSpecification spec in qpc.AnswerSpecifications)
                        {
                            if (spec is AnswerChoiceSpecification)
                            {
                                AnswerChoiceSpecification sc = (AnswerChoiceSpecification)spec;
                                if (sc.Answer is AnswerChoice)
                                {
                                    AnswerChoice ans = (AnswerChoice)sc.Answer;
                                    // The first choice specification referring to this answer part
                                    // decides whether it is correct.
                                    if (ans.AnswerPartId == ansPart.Id)
                                    {
                                        isCorrectAnswer = sc.IsCorrectAnswer(ans);
                                        break;
                                    }
                                }
                            }
                        }

                        // In learner-solutions mode an answer recorded for this part marks it as
                        // the learner's pick.
                        if (_parent.Mode == ModeTestLearnerSolutions)
                        {
                            foreach (Answer ans in qpc.Answers)
                            {
                                if (ans is AnswerChoice && ((AnswerChoice)ans).AnswerPartId == ansPart.Id)
                                {
                                    isPossibleAnswerGiven = true;
                                    break;
                                }
                            }
                        }
                    }
                }

                TableRow row = tmpTable.AddRow("center");
                RowColumn rowcol = row.AddColumn("left");
                rowcol.CssClass = "ExerciseBookletAnswerNr";
                // Labels run a, b, c for single choice and 1, 2, 3 otherwise: the third part of a
                // single-choice list gets 'a' + 2 = 'c'.
                char index = (char)((singleChoice ? 'a' : '1') + ansPartIdx - 1);
                highlightAnswer = index.ToString();
                if (_parent != null && _parent.Mode == ModeTestLearnerSolutions
                    && isPossibleAnswerGiven)
                    highlightAnswer += "*";
                // Correct options are wrapped in round brackets for single choice and square
                // brackets otherwise. A correct single-choice option the learner also picked
                // prints as "(c*)".
                if (isCorrectAnswer)
                {
                    if (singleChoice)
                        highlightAnswer = "(" + highlightAnswer + ")";
                    else
                        highlightAnswer = "[" + highlightAnswer + "]";
                }

                rowcol.AddParagraph("P", highlightAnswer);
                rowcol = row.AddColumn("left");
                rowcol.CssClass = "ExerciseBookletAnswerGap";
                rowcol.AddParagraph("P", "-");
                rowcol = row.AddColumn("left");
                rowcol.CssClass = "ExerciseBookletAnswerText";
                // Answer text comes from the matching part in the given question copy, or from the
                // original part when no match is found.
                if (tmpQuestion == null)
                    RenderLayoutableElements(ansPart.LayoutableElements, "", rowcol, LanguageId, null);

                else
                {
                    AnswerPartChoice tmpAns = GetAnswerPartChoice(tmpQuestion, ansPart.Id);
                    if (tmpAns == null)
                        RenderLayoutableElements(ansPart.LayoutableElements, "", rowcol, LanguageId, null);
                    else
                        RenderLayoutableElements(tmpAns.LayoutableElements, "", rowcol, LanguageId, null);
                }
            }
        }

        /// <summary>
        /// Builds the text shown for a value answer part. The plain booklet gets a blank line,
        /// prefixed with "n.m: " when subQuestionNr is above zero.
        /// </summary>
        private void RenderQuestionPartValue(QuestionPartValue qpv, int subQuestionNr, bool valueQuestion)
        {
            string appendix = "_________________";
            if (subQuestionNr > 0)
                appendix = String.Format("{0}.{1}: ", _questionNr, subQuestionNr) + appendix;

            if (_parent != null)
            {
                if (_parent.Mode == ModeTestQuestionsOnly ||
                    _parent.Mode == ModeTestLearnerSolutions)
                {
                    // In the solution modes the blank and its label are dropped and replaced by
                    // the accepted answers.
                    appendix = "";

                    StringBuilder tmpSb = new StringBuilder();
                    //Get highlight answers for the question element
                    string highlightAnswer = string.Empty;

                    foreach (AnswerSpecification spec in qpv.AnswerSpecifications)
                    {
                        if (spec is AnswerValueSpecification)
                        {
                            AnswerValue ansLearn = null;
                            // Only the learner's first recorded answer is used, cast to the same
                            // value type as the current specification.
                            if (qpv.Answers.Count > 0)
                                ansLearn = (AnswerValue)qpv.Answers[0];

                            AnswerValueSpecification sv = (AnswerValueSpecification)spec;
                            if (sv.Answer is AnswerValueText)
                            {
                                AnswerValueText ans = (AnswerValueText)sv.Answer;

                                if (tmpSb.Length > 0)
                                    tmpSb.Append("; ");
                                tmpSb.Append(ans.GetText(LanguageId));

                                if (ansLearn != null)
                                    highlightAnswer = ((AnswerValueText)ansLearn).GetText(LanguageId);
                            }
                            else if (sv.Answer is AnswerValueNumber)
                            {
                                AnswerValueNumber ans = (AnswerValueNumber)sv.Answer;

                                if (tmpSb.Length > 0)
                                    tmpSb.Append("; ");
                                // A range with equal bounds prints as one number; otherwise as
                                // "low - high". Specs 5 and 1..3 give "[5; 1 - 3]".
                                if (ans.LowerBound == ans.UpperBound)
                                {
                                    tmpSb.Append(ans.LowerBound.ToString());

                                    if (ansLearn != null)
                                        highlightAnswer = ((AnswerValueNumber)ansLearn).LowerBound.ToString();
                                }
                                else
                                {
                                    tmpSb.Append(ans.LowerBound).Append(" - ").Append(ans.UpperBound);

                                    if (ansLearn != null)
                                        highlightAnswer = ((AnswerValueNumber)ansLearn).LowerBound.ToString() + " - " + ((AnswerValueNumber)ansLearn).UpperBound.ToString();
                                }
                            }
                            else if (sv.Answer is AnswerValueDate)
                            {
                                AnswerValueDate ans = (AnswerValueDate)sv.Answer;

                                if (tmpSb.Length > 0)
                                    tmpSb.Append("; ");
                                tmpSb.Append(ans.LowerBound.ToString(Options.DateFormat));

                                if (ansLearn != null)
                                    highlightAnswer = ((AnswerValueDate)ansLearn).LowerBound.ToString(Options.DateFormat);
                            }
                        }
                    }

                    // When the learner gave an answer it follows the solutions as " - *value",
                    // e.g. "[5] - *4".
                    appendix = "[" + tmpSb.ToString() + "]";
                    if (!highlightAnswer.Equals(""))
                        appendix = appendix + " - *" + highlightAnswer;
                }
            }

            if (valueQuestion)
            {
                ColumnParagraph pg = CurrentPage.CurrentColumn.AddParagraph("", "");
                ParagraphTable t = pg.AddTable(null, null, null, null);
                TableRow row = t.AddRow("top");
                RowColumn rowcol = row.AddColumn("left");
                rowcol.CssClass = "ExerciseBookletAnswerText";
                rowcol.AddParagraph("", appendix);
            }
            else
            {
                ColumnParagraph para = CurrentPage.CurrentColumn.CurrentParagraph;
                para.Text = para.Text + " " + appendix;
            }
        }

        /// <summary>
        /// Renders a question part of type REFERENCETYPE_OPEN.
        /// </summary>
        /// <param name="qpo"></param>
        private void RenderQuestionPartOpen(QuestionPartOpen qpo, int subQuestionNr)
        {
            // Text shown for an open answer. By default it is a single blank line.
            string tmp = "_________________";


            AnswerOpenSpecification spec = null;
            // With exactly one open-answer specification the blank becomes len ruled lines, each
            // LettersPerLine underscores followed by CRLF.
            if (qpo.AnswerSpecifications.Count == 1 && qpo.AnswerSpecifications[0] is AnswerOpenSpecification)
            {
                tmp = String.Empty;
                spec = (AnswerOpenSpecification)qpo.AnswerSpecifications[0];
                int len = ((spec.MinWordCount * PrintOptions.LettersPerWord) / PrintOptions.LettersPerLine) + 1;
                len = 3;
                for (; len > 0; len--)
                {
                    tmp += string.Empty.PadRight(PrintOptions.LettersPerLine, '_') + "\r\n";
                }
            }

            if (subQuestionNr > 0)
                tmp = String.Format("{0}.{1}: ", _questionNr, subQuestionNr) + tmp;

            // The solution modes replace the blank lines with the learner's first answer,
            // bracketed when the whole question was answered correctly; with no answer the cell is
            // left empty.
            if (_parent != null)
            {
                if (_parent.Mode == ModeTestQuestionsOnly ||
                    _parent.Mode == ModeTestLearnerSolutions)
                {
                    tmp = "";
                    AnswerValueText userSuppliedValue = null;
                    if (qpo.Answers.Count > 0)
                        userSuppliedValue = (AnswerValueText)qpo.Answers[0];

                    if (userSuppliedValue != null)
                    {
                        string s = userSuppliedValue.GetText(LanguageId);
                        if (s != "")
                        {
                            string format = (qpo.Question.IsAnsweredCorrectly()) ? "[{0}]\r\n" : "{0}\r\n";
                            tmp += String.Format(format, s);
                        }
                    }
                }
            }

            ColumnParagraph pg = CurrentPage.CurrentColumn.AddParagraph("", "");
            ParagraphTable t = pg.AddTable(null, null, null, null);
            TableRow trUserAnswer = t.AddRow("top");
            RowColumn rowcol = trUserAnswer.AddColumn("left");
            rowcol.CssClass = "ExerciseBookletAnswerText";
            rowcol.AddParagraph("", tmp);

            if (_parent != null)
            {
                if (_parent.Mode == ModeTestQuestionsOnly ||
                    _parent.Mode == ModeTestLearnerSolutions)
                {
                    // The specification's answer text, when it is not empty, is added as a
                    // "Solution" label row followed by a row with the text.
                    if (spec != null)
                    {
                        //Get highlight answers for the question element
                        string highlightAnswer = ((AnswerValueText)spec.Answer).GetText(LanguageId);
                        if (highlightAnswer != string.Empty)
                        {
                            TableRow trSolution = t.AddRow("top");
                            RowColumn cell = trSolution.AddColumn("left");
                            cell.CssClass = "ExerciseBookletAnswerText";
                            cell.AddParagraph("", ResourceStringWithSeparator("PrintExerciseBooklet.Solution"));

                            TableRow trSolutionValue = t.AddRow("top");
                            RowColumn cellValue = trSolutionValue.AddColumn("left");
                            cellValue.CssClass = "ExerciseBookletAnswerText";
                            cellValue.AddParagraph("", highlightAnswer);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Find an AnswerPartChoice in a Question rendered to the printed exerciseBook
        /// </summary>
        /// <param name="q"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private AnswerPartChoice GetAnswerPartChoice(Question q, Guid id)
        {
            foreach (LayoutableElement tmpLayout in q.LayoutableElements)
            {
                if (tmpLayout is QuestionPartChoice)
                {
                    foreach (AnswerPartChoice tmpAns in ((QuestionPartChoice)tmpLayout).AnswerParts)
                    {
                        if (tmpAns.Id == id)
                            return tmpAns;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search among the direct elements of q by Id; returns null when none matches.
        /// </summary>
        private QuestionElement GetQuestionElement(Question q, Guid id)
        {
            foreach (QuestionElement x in q.QuestionElements)
                if (x.Id == id)
                    return x;

            return null;
        }
    }
}
