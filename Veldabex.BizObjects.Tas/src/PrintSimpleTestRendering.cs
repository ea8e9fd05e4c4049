/*
 * Renders a printable list of a test's questions for a course administrator. An id, optionally
 * followed by a comma and a number, selects the test. A new test session, or the test's frozen
 * session if creating one fails, supplies the parts. Each question is laid out with its category
 * path, numbered answer options marked by correctness, expected and given values, and solution
 * text. Page breaks come from comparing each question's estimated height against a fixed page
 * content height before it is drawn. The running question number and the last topic heading are
 * fields shared by the render methods, and the finished page tree is serialized to XML and written
 * out while progress goes to the feedback delegate.
 */
using System;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;

namespace Veldabex.BizObjects.Tas
{
	/// <summary>
	/// renders a simple list of questions within a test for use by course administrator
	/// </summary>
	internal class PrintSimpleTestRendering : PrintRendering
	{
		/// <summary>
		/// Holds the number parsed from the text after the first comma of the id passed to
		/// RenderObjectToWriter; it stays 0 when the id has no comma.
		/// </summary>
		private int _mode = 0;
		/// <summary>
		/// Running question number, reset once per session and not per part, so numbering continues
		/// across parts; choice parts read it to build their "question.sub:" labels.
		/// </summary>
		private int _questionNr = 0;

		private TestSession _testSession = null;
        private Test _test = null;

		/// <summary>
		/// Topic of the last question that printed a topic heading; as a field it carries over
		/// between parts, and MeasureQuestion compares against it to decide whether to reserve room
		/// for a heading.
		/// </summary>
		private QuestionCategoryTopic _currentQuestionTopic = null;

		public PrintSimpleTestRendering(DataLayer datalayer)
			: base(datalayer)
		{
		}

        /// <summary>
        /// RenderTestSession returns without output while this is null; RenderObjectToWriter sets
        /// it before rendering.
        /// </summary>
        public Test test
        {
            get
            {
                return this._test;
            }
            set
            {
                this._test = value;
            }
        }

        public TestSession testSession
        {
            get
            {
                return this._testSession;
            }
            set
            {
                this._testSession = value;
            }
        }

		public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, System.IO.TextWriter w, LongTermOperationFeedbackDelegate feedback)
		{
			this.LanguageId = languageId;
			// The id may be "guid" or "guid,number"; for "guid,3" the guid part is looked up and 3
			// goes to _mode.
			string idToCheck = id;
			int indexFound = id.IndexOf(",");
			if (indexFound >= 0)
			{
				idToCheck = id.Substring(0, indexFound);
				_mode = System.Convert.ToInt16(id.Substring(indexFound + 1));
			}

			// Guid's constructor throws on text that is not a valid guid, so a malformed id part
			// fails here before any lookup.
			Test t = _dataLayer.GetTest(new Guid(idToCheck), SerializeOptions.Default);
			if (t != null)
			{
				this.test = t;
				RenderTestToWriter(t, w, options, feedback);
			}
			else
			{
				// When no test has that id, the base renderer handles it with the comma suffix
				// already removed.
				base.RenderObjectToWriter(idToCheck, languageId, options, w, feedback);
			}
			// The data layer reference is dropped once the page tree is built, before it is
			// serialized; later calls on this instance see a null data layer.
			this._dataLayer = null;
			// Order matters: the page tree under Root is turned into XML first, and only then
			// written, so HtmlCode holds the output for the feedback call below.
			this.RenderToXML(this.Root);
			this.RenderToWriter(w);
			if (feedback != null)
			{
				feedback(this, false, 100, null, this.HtmlCode.ToString());
			}
		}

		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			// Runs the full render with the instance's own id, options and writer, then reports
			// once more with the flag set to true; otherwise the two reports are identical.
			RenderObjectToWriter(this.Id, LanguageId, this.Options, this.Writer, feedback);
			if (feedback != null)
			{
				feedback(this, true, 100, null, this.HtmlCode.ToString());
			}
		}

		public void RenderTestToWriter(Test t, System.IO.TextWriter w, PrintOptions options, LongTermOperationFeedbackDelegate feedback)
		{
			// The test's own page-number setting overrides whatever the caller put in the options,
			// and the options object is kept for the later layout steps.
			options.PrintPageNumbers = t.PrintPageNumbers;
			this.Options = options;
			TestSession ts = null;
			try
			{
				// Any exception while building a new session falls back to the session frozen on
				// the test; that fallback may be null, which RenderTestSession then ignores.
				ts = TestSession.New(t, this._dataLayer, false);
			}
			catch
			{
				ts = t.FrozenTestSession;
			}

			RenderTestSession(ts, feedback);
		}

		public void RenderTestSession(TestSession testSession, LongTermOperationFeedbackDelegate feedback)
		{
			if (testSession == null || this.test == null)
			{
				return;
			}

			string resourceString = ResourceString("PrintSimpleTest.HeadLine");
			// The first page holds only the headline and the test title, in a single column.
			PageColumn headLineColumn = this.AddPage().AddColumn(1);
			headLineColumn.AddParagraph("P", resourceString).CssClass = "SimpleTestHeadline";

			resourceString = ResourceString("PrintSimpleTest.QuestionsForTest") + " \"" + _test.TitleForLearners + "\"";
			headLineColumn.AddParagraph("P", resourceString).CssClass = "SimpleTestTopic";

			// Resetting here makes question numbers restart at 1 for each session but run on
			// through all its parts.
			_questionNr = 0;
			int partNr = 0;
			foreach (TestSessionPart part in testSession.Parts)
			{
				System.Text.StringBuilder sbMessage = new System.Text.StringBuilder();
				sbMessage.Append(AppUser.ResourceString("Print.ProgressbarPrepare"));
				// The message shows partNr + 1 before partNr is incremented below, so parts read
				// "1 of n", "2 of n" and so on; with a single part partNr stays 0 and the message
				// still shows 1.
				sbMessage.AppendFormat(" " + AppUser.ResourceString("Print.TestParts"), (partNr + 1).ToString());
				sbMessage.AppendFormat(" " + AppUser.ResourceString("Print.PartNumbers"), testSession.Parts.Count.ToString());

				if (feedback != null)
				{
					feedback(this, false, 0, sbMessage.ToString(), null);
				}

				// A part number is passed only when there are several parts: three parts get 1, 2
				// and 3, while a lone part gets 0.
				RenderTestSessionPart(part, (testSession.Parts.Count > 1) ? ++partNr : 0, feedback);
			}
		}

		private void RenderTestSessionPart(TestSessionPart part, int partNr, LongTermOperationFeedbackDelegate feedback)
		{
			bool isNewPage = true;
			if (part == null)
			{
				return;
			}

			float heightRemaining = 0;
			// Layout is forced to one column, a page content height of 200 and a render width of
			// 170; the measurements below depend on these values.
			this._test.ColumnsPerPrintPage = 1;
			this.Options.PageContentHeight = 200;
			this._renderWidth = 170;
			int sei = 0;
			foreach (TestSessionQuestion tq in part.SessionQuestions)
			{
				sei++;
				if (feedback != null)
				{
					// Integer division gives the percent within this part: the 3rd of 8 questions
					// reports 100*3/8 = 37.
					feedback(this, false, 100 * sei / part.GetSessionQuestionsCount(), null, null);
				}

				Question q = tq.Question;
				if (_dataLayer != null)
				{
					// force question reload with full serialization
					q = _dataLayer.GetQuestion(q.Id, SerializeOptions.Default);
				}
				// Questions locked for printing are skipped but still count in sei, so they still
				// advance the progress figure.
				if (q.LockedForPrinting)
				{
					continue;
				}

				isNewPage = false;
				// Only when the part's first question is printable does the remaining height start
				// at 200 - 15 = 185; if that question was skipped, the remaining height stays 0
				// and the next printable question opens a new page.
				if (sei == 1)
				{
					heightRemaining = Options.PageContentHeight - 15f;
				}

				QuestionCategoryTopic cat = FindQuestionCategoryTopic(_dataLayer, q);
				// Room for a topic heading is reserved only when the question's topic differs from
				// the last one printed, yet the heading itself is added below for every question
				// that has a topic.
				float heightRquired = MeasureQuestion(q, (cat != null && cat != _currentQuestionTopic));
				if (heightRquired > heightRemaining)
				{
					isNewPage = true;
				}

				if (isNewPage)
				{
					// A new page starts with one column and the full content height of 200
					// available.
					this.AddPage().CssClass = "SimpleTestHeadline";
					CurrentPage.AddColumn(1);
					heightRemaining = Options.PageContentHeight;
				}

				if (cat != null)
				{
					_currentQuestionTopic = cat;
					CurrentPage.CurrentColumn.AddParagraph("P", cat.Name.GetText(LanguageId, true)).CssClass = "SimpleTestTopic";
				}

				QuestionCategorySeminar seminar = null;
				QuestionCategoryTopic topic = null;
				// The question's direct parent category is used only if it is a learning target;
				// from there the parent chain is walked up to the first topic, and from the topic
				// up to the first seminar, each walk stopping at null.
				QuestionCategoryLearningTarget lt = _dataLayer.GetQuestionParentCategory(q.Id) as QuestionCategoryLearningTarget;
				if (lt != null)
				{
					QuestionCategory topiccandidate = _dataLayer.GetSingleQuestionCategory(lt.ParentId);
					while (topiccandidate != null && !(topiccandidate is QuestionCategoryTopic))
					{
						topiccandidate = _dataLayer.GetSingleQuestionCategory(topiccandidate.ParentId);
					}
					topic = topiccandidate as QuestionCategoryTopic;
				}
				if (topic != null)
				{
					QuestionCategory seminarcandidate = _dataLayer.GetSingleQuestionCategory(topic.ParentId);
					while (seminarcandidate != null && !(seminarcandidate is QuestionCategorySeminar))
					{
						seminarcandidate = _dataLayer.GetSingleQuestionCategory(seminarcandidate.ParentId);
					}
					seminar = seminarcandidate as QuestionCategorySeminar;
				}
				// search flat tests
				QuestionCategory cflat = _dataLayer.GetSpecialQuestionCategory(this.AppUser.MandantId, QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory, this.AppUser.UserId);
				string testnames = "";
				if (cflat != null)
				{
					foreach (QuestionCategory qc in cflat.Children)
					{
						if (qc.ContainsQuestionId(q.Id, false) != null)
						{
							if (testnames != "")
							{
								testnames += "<br/>";
							}
							testnames += qc.Name.GetText(LanguageId, HtmlStringTools.EStripType.Html, true);
						}
					}
				}
				// create a path
				String path = String.Empty;
				// The path line is filled only when seminar, topic and learning target were all
				// found; otherwise an empty path row is rendered.
				if (seminar != null && topic != null && lt != null)
				{
					path = path + ResourceStringWithSeparator("lblSeminar") + " \"" + seminar.Name.GetText(LanguageId, true) + "\" + ";
					path = path + ResourceString("capLearningTargetName") + " \" " +lt.Name.GetText(LanguageId, true) + "\"";
				}

				RenderQuestion(q, ++_questionNr, path);

				// A question taller than a whole page first resets the remaining height to 200, so
				// with a height of 250 it ends at 200 - 250 = -50 and the next question always
				// starts a new page.
				if (heightRquired > Options.PageContentHeight)
				{
					heightRemaining = Options.PageContentHeight;
				}
				heightRemaining -= heightRquired;
			}
		}

		/// <summary>
		/// Estimates a question's printed height: twice a one-word line plus two paddings for a
		/// topic heading, one line plus two paddings for the number row, then the question's own
		/// layoutable elements and all its sub-elements.
		/// </summary>
		private float MeasureQuestion(Question q, bool renderTopic)
		{
			float h = 0;
			if (renderTopic)
			{
				h += ac.MeasureHtmlTextHeight("Topic", _renderWidth) * 2 + _renderCellPadding + _renderCellPadding;
			}
			h += ac.MeasureHtmlTextHeight("1 2", _renderWidth) + _renderCellPadding + _renderCellPadding;
			h += MeasureLayoutableElements(q.LayoutableElements, LanguageId, _renderWidth);
			h += MeasureSubQuestion(q);
			return h;
		}
		/// <summary>
		/// Sums each element's own layoutable elements, then adds type-specific parts: nested
		/// questions recurse, each choice answer adds its elements plus one padding, and a value
		/// part adds one text line plus one padding; other element types count only their own
		/// elements.
		/// </summary>
		private float MeasureSubQuestion(Question q)
		{
			float h = 0;
			foreach (QuestionElement qe in q.QuestionElements)
			{
				h += MeasureLayoutableElements(qe.LayoutableElements, LanguageId, _renderWidth);
				if (qe is Question)
				{
					h += MeasureSubQuestion((Question)qe);
					continue;
				}
				if (qe is QuestionPartChoice)
				{
					QuestionPartChoice qpc = (QuestionPartChoice)qe;
					foreach (AnswerPartChoice ap in qpc.AnswerParts)
					{
						h += MeasureLayoutableElements(ap.LayoutableElements, LanguageId, _renderWidth);
						h += _renderCellPadding;
					}
					continue;
				}
				if (qe is QuestionPartValue)
				{
					QuestionPartValue qpv = (QuestionPartValue)qe;
					h += ac.MeasureHtmlTextHeight("_", _renderWidth);
					h += _renderCellPadding;
					continue;
				}
			}
			return h;
		}

		private void RenderQuestion(Question q, int questionNr, string path)
		{			
			// Each question gets a table with a path row and a number row, then its text, its
			// sub-elements and solution, and finally an empty paragraph with a bottom border as
			// separator.
			ParagraphTable toptable = this.CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null);
			toptable.CssClass = "ExerciseBookletQuestionText";

			//path
			RowColumn rc1 = toptable.AddRow("center").AddColumn("center", "100%");
			rc1.CssClass = "SimpleTestPath";
			rc1.AddParagraph("", path);

			RowColumn rc = toptable.AddRow("center").AddColumn("center", "100%");
			rc.CssClass = "SimpleTestPath";
			// The printed number is the question's NumberSuffix, not the running _questionNr used
			// in sub labels.
			rc.AddParagraph("", ResourceString("AdminTool.Stats.PollQuestionList.QuestionNumber") + ": " + q.NumberSuffix.ToString() +"&nbsp;");
			RenderLayoutableElements(q.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");

			int subQuestionNr = 0;
			RenderSubQuestion(q, ref subQuestionNr);

			// separator line
			this.CurrentPage.CurrentColumn.AddParagraph("P", "&nbsp;").Attributes.Add(ATTR_STYLE, "border-bottom: black 1px solid;");
		}

		private void RenderSubQuestion(Question q, ref int subQuestionNr)
		{
			// With exactly one element the sub number is left unchanged, so at top level it stays
			// 0 and no "n.m:" label is printed; with several elements each one pre-increments it,
			// giving 1, 2, 3.
			bool isTopQuestion = (q.QuestionElements.Count == 1);
			QuestionPartOpen qpo = null;
			foreach (QuestionElement questionElement in q.QuestionElements)
			{
				// Cloze questions skip the element's full text because the cloze branches below
				// print the first and last layoutable elements around the answer instead.
				if (q.Type != Question.QuestionType.Cloze && q.Type != Question.QuestionType.ClozePulldown)
				{
					RenderLayoutableElements(questionElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
				}


				if (questionElement is QuestionPartChoice)
				{
					QuestionPartChoice qpc = (QuestionPartChoice)questionElement;
					// Letters and round brackets are used only when one answer may be chosen and
					// the type is not MultipleChoice; otherwise digits and square brackets.
					bool singleChoice = (qpc.SelectableAnswers == 1 && q.Type != Question.QuestionType.MultipleChoice);
					switch (q.Type)
					{
						case Question.QuestionType.ClozePulldown:
							RenderFirstLayoutableElements(questionElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
							RenderQuestionPartChoice(qpc, singleChoice, (isTopQuestion ? subQuestionNr : ++subQuestionNr));
							RenderLastLayoutableElements(questionElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
							break;
						default:
							RenderQuestionPartChoice(qpc, singleChoice, (isTopQuestion ? subQuestionNr : ++subQuestionNr));
							break;
					}
				}
				else if (questionElement is QuestionPartValue)
				{
					bool valueQuestion = (q.Type == Question.QuestionType.Value);
					switch (q.Type)
					{
						case Question.QuestionType.Cloze:
							RenderFirstLayoutableElements(questionElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
							RenderQuestionPartValue((QuestionPartValue)questionElement, (isTopQuestion ? subQuestionNr : ++subQuestionNr), valueQuestion);
							RenderLastLayoutableElements(questionElement.LayoutableElements, CurrentPage.CurrentColumn, LanguageId, "ExerciseBookletQuestionText");
							break;
						default:
							RenderQuestionPartValue((QuestionPartValue)questionElement, (isTopQuestion ? subQuestionNr : ++subQuestionNr), valueQuestion);
							break;
					}
				}
				else if (questionElement is QuestionPartOpen)
				{
					// Remembers the last open part seen, so its keywords and minimum word count
					// can be listed in the solution table below.
					qpo = (QuestionPartOpen)questionElement;
					RenderQuestionPartOpen((QuestionPartOpen)questionElement, (isTopQuestion ? subQuestionNr : ++subQuestionNr));
				}
				else if (questionElement is Question)
				{
					// A nested question takes the next sub number and shares the counter by
					// reference: a question with a choice part and then a nested question of two
					// parts numbers them 1, 2, 3 and 4.
					subQuestionNr++;
					RenderSubQuestion((Question)questionElement, ref subQuestionNr);
				}
			}


			// The solution table opens with a blank row, adds the open part's keywords, with the
			// stored separator replaced by commas, and minimum word count when present, then a
			// "Solution" title row and, only if any text exists, the solution text with HTML
			// stripped.
			ParagraphTable solutiontable = this.CurrentPage.CurrentColumn.AddParagraph("", "").AddTable("100%", null, null, null);
			RowColumn rc = solutiontable.AddRow("center").AddColumn("left", "100%");
			rc.AddParagraph("P", "&nbsp;");

			if (qpo != null && qpo.AnswerSpecifications.Count > 0)
			{
				AnswerOpenSpecification aos = qpo.AnswerSpecifications[0] as AnswerOpenSpecification;
				rc.AddParagraph("P", string.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.KeyWords"), aos.KeyWords.GetText(LanguageId).Replace(AnswerOpenSpecification.KeyWordsSeparator, ','))).CssClass = "AnswerPatternQuestionParagraph";
				rc.AddParagraph("P", string.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.MinWordCount"), aos.MinWordCount)).CssClass = "AnswerPatternQuestionParagraph";
				rc = solutiontable.AddRow(null).AddColumn(null, null);
				rc.CssClass = "PrintSimpleTestRenderingSolutionTitle";
				rc.AddParagraph("P", "&nbsp;");
			}

			string solutionText = string.Empty;
			if (q.Solution != null && q.Solution.LayoutableElements.Count > 0)
			{
				solutionText = MultilingualText.GetAllTexts(q.Solution.LayoutableElements, LanguageId, HtmlStringTools.EStripType.Html);
			}

			rc = solutiontable.AddRow("center").AddColumn("left", "100%");
			rc.CssClass = "PrintSimpleTestRenderingSolutionTitle";
			rc.AddParagraph("P", ResourceStringWithSeparator("PrintSimpleTestRendering.Solution"));

			if (solutionText != string.Empty)
			{
				rc = solutiontable.AddRow("center").AddColumn("left", "100%");
				rc.CssClass = "QuestionDocumentationColumn";
				rc.AddParagraph("P", solutionText);
			}
		}

		/// <summary>
		/// Each answer part gets its own three-column table of number, dash gap and text, preceded
		/// for the first part only by a "question.sub:" row when a sub number is set, e.g. "4.2:".
		/// </summary>
		private void RenderQuestionPartChoice(QuestionPartChoice qpc, bool singleChoice, int subQuestionNr)
		{
			string strNumber = "";
			//
			//Table columns: Nr | Gap | Text
			//
			int answerPartNr = 0;
			foreach (AnswerPartChoice apc in qpc.AnswerParts)
			{
				answerPartNr++;
				ParagraphTable answertable = this.CurrentPage.CurrentColumn.AddParagraph("", "").AddTable("100%", null, null, null);
				
				// if there is a subquestion nr and we want to show the number of the first part
				if (subQuestionNr > 0 && answerPartNr == 1)
				{
					RowColumn rcsubnr = answertable.AddRow("top").AddColumn("left", "100%");
					rcsubnr.CssClass = "ExerciseBookletAnswerNr";
					rcsubnr.AddParagraph("", string.Format("{0}.{1}:", _questionNr, subQuestionNr));
				}

				
				// get display style and print
				string strButton = string.Empty;

				bool isCorrect = false;
				// The first choice specification whose answer points at this answer part decides
				// correctness; parts with no matching specification print as not correct.
				foreach (AnswerSpecification asp in qpc.AnswerSpecifications)
				{
					if (asp is AnswerChoiceSpecification)
					{
						AnswerChoiceSpecification acs = (AnswerChoiceSpecification)asp;
						if (acs.Answer is AnswerChoice)
						{
							AnswerChoice ac = (AnswerChoice)acs.Answer;
							if (ac.AnswerPartId == apc.Id)
							{
								isCorrect = acs.IsCorrectAnswer(ac);
								break;
							}
						}
					}
				}

				// table
				TableRow tr = answertable.AddRow("center");
				RowColumn rcnr = tr.AddColumn("left", null);
				rcnr.CssClass = "ExerciseBookletAnswerNr";

				// Labels count from 'a' for single choice or '1' otherwise, so the third answer is
				// "c" or "3"; a correct third answer prints as "(c)" or "[3]".
				char c = (char)(((singleChoice) ? 'a' : '1') + answerPartNr - 1);
				strNumber = c.ToString();
				if (isCorrect)
				{
					if (singleChoice)
					{
						strNumber = "(" + strNumber + ")";
						
					}
					else
					{
						strNumber = "[" + strNumber + "]";
					}
				}
				rcnr.AddParagraph("P", strNumber);

				RowColumn rcgap = tr.AddColumn("left", null);
				rcgap.CssClass = "ExerciseBookletAnswerGap";
				rcgap.AddParagraph("P", "-");

				RowColumn rctxt = tr.AddColumn("left", null);
				rctxt.CssClass = "ExerciseBookletAnswerText";
				
				RenderLayoutableElements(apc.LayoutableElements, "", rctxt, LanguageId, null);
			}
		}

		private void RenderQuestionPartValue(QuestionPartValue qpv, int subQuestionNr, bool valueQuestion)
		{
			string strNumber = "_________________";
			if (subQuestionNr > 0)
			{
				strNumber = string.Format("{0}.{1}: ", _questionNr, subQuestionNr) + strNumber;
			}

			strNumber = "";

			// Builds "[expected] - *given": every value specification adds its text, single
			// number, "lower - upper" range or formatted lower date, joined by "; ", while the
			// given answer comes from the first entry in Answers.
			System.Text.StringBuilder sbValue = new System.Text.StringBuilder();
			string strButton = string.Empty;
			foreach(AnswerSpecification asp in qpv.AnswerSpecifications)
			{
				if (asp is AnswerValueSpecification)
				{					
					AnswerValue av = null;
					if (qpv.Answers.Count>0)
					{
						av =(AnswerValue)qpv.Answers[0];
					}
					AnswerValueSpecification avs = (AnswerValueSpecification)asp;
					if (avs.Answer is AnswerValueText)
					{
						AnswerValueText avt = (AnswerValueText)avs.Answer;						
						if (sbValue.Length>0)
						{
							sbValue.Append("; ");
						}
						sbValue.Append(avt.GetText(LanguageId));
						// strButton is overwritten for each matching specification, so the given
						// answer printed is the one formatted by the last specification processed.
						if (av!=null)
						{
							strButton = ((AnswerValueText)av).GetText(LanguageId);
							if (avt.GetText(LanguageId)!=strButton)
							{
								continue;
							}						
						}						
					}
					if (avs.Answer is AnswerValueNumber)
					{
						AnswerValueNumber avn = (AnswerValueNumber)avs.Answer;
						if (sbValue.Length>0)
						{
							sbValue.Append("; ");
						}

						if (avn.LowerBound==avn.UpperBound)
						{
							sbValue.Append(avn.LowerBound);					
							if (av!=null)
							{
								strButton = ((AnswerValueNumber)av).LowerBound.ToString();
								if (avn.LowerBound.ToString()!=((AnswerValueNumber)av).LowerBound.ToString())
								{
									continue;
								}						
							}						

						}
						else
						{
							sbValue.Append(avn.LowerBound).Append(" - ").Append(avn.UpperBound);
							if (av!=null)
							{
								// With specifications 5 and 7..9 and a given number with bounds 8
								// and 8, the output becomes "[5; 7 - 9] - *8 - 8".
								strButton = ((AnswerValueNumber)av).LowerBound.ToString() +" - " +((AnswerValueNumber)av).UpperBound.ToString();
								if (!(((AnswerValueNumber)av).LowerBound>=avn.LowerBound&&((AnswerValueNumber)av).LowerBound<=avn.UpperBound))
								{
									continue;
								}								
							}						
						}
					}
					if (avs.Answer is AnswerValueDate)
					{
						AnswerValueDate avd = (AnswerValueDate)avs.Answer;
						if (sbValue.Length>0)
						{
							sbValue.Append("; ");
						}
						sbValue.Append(avd.LowerBound.ToString(Options.DateFormat));
						if (av!=null)
						{
							strButton = ((AnswerValueDate)av).LowerBound.ToString(Options.DateFormat);
						}						
					}
				}
			}					
			strNumber = "["+sbValue.ToString()+"]";
			if (strButton!="")
			{
				strNumber = strNumber+ " - *" + strButton;
			}

			// Value questions get their own table row, while other types, such as cloze, append
			// the text to the paragraph most recently added to the current column, so it appears
			// inline after the cloze text printed just before.
			if (valueQuestion)
			{
				ParagraphTable answertable = this.CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null);
				RowColumn rcsubnr = answertable.AddRow("top").AddColumn("left", null);
				rcsubnr.CssClass = "ExerciseBookletAnswerText";
				rcsubnr.AddParagraph("", strNumber);
			}
			else
			{
				this.CurrentPage.CurrentColumn.CurrentParagraph.Text += " " + strNumber;
			}
		}

		private void RenderQuestionPartOpen(QuestionPartOpen qpo, int subQuestionNr)
		{
			string strNumber = string.Empty;
			// An expected answer is shown only when there is exactly one specification and it is
			// an open specification; otherwise the row is printed with an empty text.
			if (qpo.AnswerSpecifications.Count==1 && qpo.AnswerSpecifications[0] is AnswerOpenSpecification)
			{
				AnswerOpenSpecification aos = (AnswerOpenSpecification)qpo.AnswerSpecifications[0];
				string strAnswerSpecification = string.Empty;
				string strButton = string.Empty;

				if (aos!=null)
				{
					AnswerValueText avtuserColumn = null;
					if (qpo.Answers.Count>0)
					{
						// The first entry in Answers is taken as the given answer text and printed
						// after " - *" when it is not empty.
						avtuserColumn =(AnswerValueText)qpo.Answers[0];		
					}

					strAnswerSpecification = ((AnswerValueText)aos.Answer).GetText(LanguageId);
					if (avtuserColumn!=null)
					{
						strButton = avtuserColumn.GetText(LanguageId);
					}

				}

				strNumber = "["+strAnswerSpecification.ToString()+"]";
				if (strButton!="")
				{
					strNumber = strNumber+ " - *" + strButton;
				}

			}


			ParagraphTable answertable = this.CurrentPage.CurrentColumn.AddParagraph("", "").AddTable(null, null, null, null);
			RowColumn rcsubnr = answertable.AddRow("top").AddColumn("left", null);
			rcsubnr.CssClass = "ExerciseBookletAnswerText";
			rcsubnr.AddParagraph("", strNumber);
		}

		//
		//Some helper methods
		//
		private AnswerPartChoice GetAnswerPartChoice(Question q, System.Guid id)
		{
			foreach (LayoutableElement le in q.LayoutableElements)
			{
				if (le is QuestionPartChoice)
				{
					QuestionPartChoice qpc = (QuestionPartChoice)le;
					foreach (AnswerPartChoice apcCandidate in qpc.AnswerParts)
					{
						if (apcCandidate.Id == id)
						{
							return apcCandidate;
						}
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Checks only the question's direct elements, not nested questions, and returns the first
		/// with a matching id or null.
		/// </summary>
		private QuestionElement GetQuestionElement(Question q, System.Guid id)
		{
			foreach (QuestionElement qe in q.QuestionElements)
			{
				if (qe.Id == id)
				{
					return qe;
				}
			}
			return null;
		}

	    /// <summary>
		/// looks for the given Question within all QuestionCategoryTopic objects
		/// </summary>
		/// <param name="dl">The database connection to use</param>
		/// <param name="q">The question to be found</param>
		/// <returns>the QuestionCategoryTopic or null</returns>
        public QuestionCategoryTopic FindQuestionCategoryTopic(DataLayer dl, Question q)
        {
	        return QuestionCategoryTopic.FindByQuestion(dl, q);
        }

        public QuestionCategoryLearningTarget FindQuestionCategoryLearningTarget(Question q)
        {
            // Returns the question's parent category only if it is a learning target, and null
            // otherwise.
            return this._dataLayer.GetQuestionParentCategory(q.Id) as QuestionCategoryLearningTarget;
        }
	}
}
