/*
 * Lays out a multi-column solution documentation for a test session: per question, its running
 * number, number suffix, difficulty, learning objective and solution text, grouped under topic
 * headlines. RenderTestSession walks the parts, RenderTestSessionPart starts a title page and
 * iterates questions, and RenderQuestion estimates each block's height in lines to decide when
 * NextColumn must move to a new column or page. The instance fields carry layout state across
 * these calls: the current table, the lines used in it, the column position on the page, the
 * running question number, and the last topic shown.
 */
using System;
using System.Text;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas
{
  public class PrintQuestionDocumentationRendering : PrintRendering
  {
    private PrintTestRendering _parent;
    private Tests.Test _test;
    private string _partTitle;
    /// <summary>
    /// _lines counts estimated lines already used in the current column. _columnIndex is the
    /// 1-based column on the current page, where 0 means no question column has been opened yet.
    /// </summary>
    private int _lines;
    private int _columnIndex;
    private int _questionNr;
    private ParagraphTable _currentTable;
    /// <summary>
    /// This field persists across parts, so a topic headline is repeated only when a question's
    /// topic differs from the previous one shown.
    /// </summary>
    private Categories.QuestionCategoryTopic _currentQuestionTopic;

    /// <summary>
    /// Text is always resolved in the parent rendering's language.
    /// </summary>
    private int LanguageId
    {
      get
      {
        return _parent.LanguageId;
      }
    }


    public PrintQuestionDocumentationRendering(PrintTestRendering parent)
      : base(parent)
    {
      _parent = parent;
    }

    public void RenderTestSession(TestSession testSession, Test test, WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
    {
      if (testSession == null || test == null)
        return;

      this._test = test;
      RenderingTitle = ResourceString("PrintQuestionDocumentation.Title");
      int partIndex = 0;
      _questionNr = 0;
      foreach (TestSessionPart testSessionPart in testSession.Parts)
      {
        StringBuilder progressbarText = new StringBuilder();
        progressbarText.Append(this.AppUser.ResourceString("Print.ProgressbarPrepare"));
        // The progress text shows partIndex + 1 before it is incremented. With three parts, the
        // first pass displays "1" of "3" and passes 1 as the part number.
        progressbarText.AppendFormat(" " + this.AppUser.ResourceString("PrintQuestionDocumentation.PartTitle"), (partIndex + 1).ToString());
        progressbarText.AppendFormat(" " + this.AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());
        if (feedback != null)
        { feedback.Invoke(this, false, 0, progressbarText.ToString(), null); }
        // partIndex advances only when there are several parts. A single-part session passes 0,
        // which makes RenderTestSessionPart use RenderingTitle instead of a numbered part title.
        RenderTestSessionPart(testSessionPart, (testSession.Parts.Count > 1) ? ++partIndex : 0, feedback);
      }
      this._test = null;
    }

    private void RenderTestSessionPart(TestSessionPart part, int partNr, WELRODOR.Utils.LongTermOperationFeedbackDelegate feedback)
    {
      if (part == null)
        return;

      // The test title and part title occupy their own page. Resetting _columnIndex to 0 makes the
      // first rendered question call NextColumn, which opens a fresh page headed by _partTitle.
      PageColumn pageCol = AddPage().AddColumn(1);
      pageCol.AddParagraph("H2", this._test.TitleForLearners).CssClass = "QuestionDocumentationTitle";
      _partTitle = (partNr > 0) ? String.Format(ResourceString("PrintQuestionDocumentation.PartTitle"), partNr) : RenderingTitle;
      pageCol.AddParagraph("H3", _partTitle).CssClass = "QuestionDocumentationPartTitle";
      _columnIndex = 0;

      int progressBarCount = 0;

      foreach (TestSessionQuestion question in part.SessionQuestions)
      {
        if (!question.Question.LockedForPrinting)
        {
          RenderQuestion(question.Question, ++_questionNr);
        }
        // Progress is an integer percentage that also counts questions skipped as locked for
        // printing. For example, 3 of 8 gives 37. Skipped questions do not consume a question
        // number.
        if (feedback != null) { feedback.Invoke(this, false, 100 * ++progressBarCount / part.GetSessionQuestionsCount(), null, null); }
      }


      // Pads the last page with blank columns so every page has ColumnsPerPrintPage columns. A
      // part without printable questions still gets one page of empty columns, because
      // _columnIndex is 0 here.
      while (_columnIndex < _test.ColumnsPerPrintPage)
      {
        NextColumn();
        _currentTable.AddRow(null).AddColumn(null, null).AddParagraph("P", "&nbsp;");
      }
    }

    private void RenderQuestion(Question q, int questionNr)
    {
      bool newTopic = false;
      if (q == null)
        return;

      // The question is reloaded by Id, and the reloaded instance, not q, supplies topic, learning
      // target, solution and layout fields.
      Question question = this._dataLayer.GetQuestion(q.Id, SerializeOptions.Default);

      Categories.QuestionCategoryTopic topic = this._parent.FindQuestionCategoryTopic(this._dataLayer, question);

      if (topic != null)
      {
        // A question without a topic leaves _currentQuestionTopic unchanged, so the next question
        // with that same topic gets no new headline.
        if (_currentQuestionTopic == null || _currentQuestionTopic.Id != topic.Id)
        {
          _currentQuestionTopic = topic;
          newTopic = true;
        }
      }

      Categories.QuestionCategoryLearningTarget learningTarget = this._parent.FindQuestionCategoryLearningTarget(question);

      string learningObjective = "";
      if (learningTarget != null)
      {
        if (learningTarget.Name != null)
        {
          learningObjective = learningTarget.Name.GetText(LanguageId);
        }
        else if (learningTarget.ShortDescription != null)
        {
          learningObjective = learningTarget.ShortDescription.GetText(LanguageId);
        }
      }

      string solution = string.Empty;
      if (question.Solution != null && question.Solution.LayoutableElements.Count > 0)
      {
        solution = MultilingualText.GetAllTexts(question.Solution.LayoutableElements,this.LanguageId);
      }

      // The estimate counts header row + objective lines + solution lines + caption and trailing
      // blank row. For example, with LettersPerLine 40, a 90-character objective and no solution:
      // 90/40+1 = 3 objective lines, 0 solution lines, 0+1+3+2 = 6 in total. An empty objective
      // still counts 1 line.
      int learningObjectiveLineCount = learningObjective.Length / PrintOptions.LettersPerLine + 1;
      int solutionLineCount = solution.Length / PrintOptions.LettersPerLine + (solution.Length == 0 ? 0 : 1);

      int estimatedNeededLines = solutionLineCount + 1 + learningObjectiveLineCount + 2;

      
      // The 3 extra lines reserve room for a possible spacer plus the topic headline and its blank
      // row.
      if (newTopic)
        estimatedNeededLines += 3;

      // A new column is opened when none exists yet, or when the block does not fit in the
      // remaining lines but would fit in an empty column. A block taller than
      // MaxLinesInDocumentationColumn stays in the current column. When a topic changes inside the
      // same column, a spacer row is added instead.
      if (_columnIndex == 0 || (estimatedNeededLines > Options.MaxLinesInDocumentationColumn - _lines && estimatedNeededLines <= Options.MaxLinesInDocumentationColumn))
        NextColumn();
      else if (newTopic)
      {
        TableRow row = _currentTable.AddRow("center");
        row.CssClass = "QuestionDocumentationEmptyRow";
        RowColumn col = row.AddColumn(null, null);
        col.CssClass = "QuestionDocumentationEmptyColumn";
        col.AddParagraph("P", "&nbsp;");
        _lines++;
      }

      if (newTopic)
      {
        TableRow topicRow = _currentTable.AddRow("center");
        topicRow.CssClass = "QuestionDocumentationTopicRow";
        RowColumn topicCol = topicRow.AddColumn("left", null);
        topicCol.CssClass = "QuestionDocumentationTopicColumn";
        topicCol.ColSpan = "3";
        topicCol.AddParagraph("P", this._currentQuestionTopic.Name.GetText(LanguageId)).CssClass = "QuestionDocumentationTopicHeadline";

        TableRow empRow = _currentTable.AddRow(null);
        empRow.CssClass = "QuestionDocumentationEmptyRow";
        RowColumn empCol = empRow.AddColumn(null, null);
        empCol.CssClass = "QuestionDocumentationEmptyColumn";
        empCol.AddParagraph("P", "&nbsp;");
        _lines += 2;
      }

      RenderQuestionDocumentation(question, questionNr, learningObjective, solution);
      // Topic rows were already counted above, so only the question block's own estimate is added
      // here.
      _lines += solutionLineCount + 1 + learningObjectiveLineCount + 2;        

      // Once the estimate exceeds the maximum, the column is closed right away, and the next
      // question starts in a fresh column.
      if (_lines > Options.MaxLinesInDocumentationColumn)
        NextColumn();
    }

    private void RenderQuestionDocumentation(Question q, int questionNr, string learningObjective, string solution)
    {
      TableRow row = _currentTable.AddRow("center");
      RowColumn col = row.AddColumn("left", "30%");
      col.CssClass = "QuestionDocumentationColumn";
      col.AddParagraph("P", String.Format(ResourceString("PrintQuestionDocumentation.Question"), questionNr));

      col = row.AddColumn("left", "30%");
      col.CssClass = "QuestionDocumentationColumn";
      col.AddParagraph("P", q.NumberSuffix.ToString());

      col = row.AddColumn("left", "40%");
      col.CssClass = "QuestionDocumentationColumn";
      // The difficulty caption's resource key is built from the enum value's name.
      col.AddParagraph("P", ResourceString("PrintQuestionDocumentation.Difficulty." + q.Difficulty.ToString()));

      row = _currentTable.AddRow("center");
      col = row.AddColumn("left", "100%");
      col.CssClass = "QuestionDocumentationColumn";
      col.ColSpan = "3";
      col.AddParagraph("P", learningObjective);

      row = _currentTable.AddRow("center");
      col = row.AddColumn("left", "100%");
      col.CssClass = "QuestionDocumentationColumn";
      col.ColSpan = "3";
      col.AddParagraph("P", ResourceStringWithSeparator("PrintQuestionDocumentation.Solution"));

      if (solution != string.Empty)
      {
        row = _currentTable.AddRow("center");
        col = row.AddColumn("left", "100%");
        col.CssClass = "QuestionDocumentationColumn";
        col.ColSpan = "3";
        col.AddParagraph("P", solution);
      }

      row = _currentTable.AddRow(null);
      col = row.AddColumn(null, null);
      col.CssClass = "QuestionDocumentationColumn";
      col.AddParagraph("P", "&nbsp;");
    }

    private void NextColumn()
    {
      // A new page starts when no column is open or the page already has ColumnsPerPrintPage
      // columns. With 2 columns per page, successive calls go 0 to new page and column 1, then
      // column 2, then new page and column 1 again. Every column starts with _lines at 0 and its
      // own full-width table.
      if (_columnIndex <= 0 || _columnIndex >= this._test.ColumnsPerPrintPage)
      {
        AddPage().Header = _partTitle;
        _columnIndex = 0;
      }

      _columnIndex++;
      _lines = 0;
      ColumnParagraph paragraph = CurrentPage.AddColumn(this._test.ColumnsPerPrintPage).AddParagraph("", "");
      _currentTable = paragraph.AddTable("100%", "0", "0", "0");
      _currentTable.CssClass = "QuestionDocumentationTable";
    }
  }

}
