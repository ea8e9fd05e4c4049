using System;
using System.IO;
using System.Resources;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.Web.UI;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.BizObjects.Tas.Categories;

namespace Veldabex.BizObjects.Tas
{
	/// <summary>
	/// PrintTestRendering is the central class to print or generate a PDF-File
	/// of a Question, Task or Test.
	/// </summary>
	public class PrintTestRendering : PrintRendering
	{
		/// <summary>
		/// Mode values are compared as plain ints; 2 is not used by this class, and any other value
		/// renders only the exercise booklet.
		/// </summary>
		const int MODE_FULL = 0;
		const int MODE_SIMPLY = 1;		
		public const int MODE_TEST_RESULT_DETAILS = 3;
		int _mode = MODE_FULL;
		TestSession _testSession;

		PrintExerciseBookletRendering _exerciseBook;
		PrintAnswerPatternRendering _answerPattern;
		PrintAnswerPatternRendering _evaluationPattern;
        PrintQuestionDocumentationRendering _questionDocumentation;

		/// <summary>
		/// constructor
		/// </summary>
        public PrintTestRendering(DataLayer datalayer)
            : base(datalayer)
		{
			_exerciseBook = new PrintExerciseBookletRendering(this);
			_exerciseBook.AutoPageNumbers = true;

			_answerPattern = new PrintAnswerPatternRendering(this, PrintAnswerPatternRendering.AnswerPatternMode.Default);
			_answerPattern.AutoPageNumbers = true;

			_evaluationPattern = new PrintAnswerPatternRendering(this, PrintAnswerPatternRendering.AnswerPatternMode.Evaluation);
			_evaluationPattern.AutoPageNumbers = true;

            _questionDocumentation = new PrintQuestionDocumentationRendering(this);
            _questionDocumentation.AutoPageNumbers = true;
		}

        public DataLayer DataLayer
		{
			get { return _dataLayer; }
		}

		/// <summary>
		/// Gets or sets value of Mode: 0 (full) or 1 (simply, without toc)
		/// </summary>
		public int Mode
		{
			get { return _mode; }
			set { _mode = value; }
		}

		public TestSession testSession
		{
			get { return _testSession; }
			set { _testSession = value; }
		}

		/// <summary>
		/// Render Question identified by Id to an existing Stream.
		/// </summary>
		public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
		{
			LanguageId = languageId;
			string tmpId;
			int tmp = id.IndexOf(',');
			if (tmp >= 0)
			{
				// test session print needs more information than only the testid
				tmpId = id.Substring(0, tmp);
				// After a comma the id carries the mode as a number, so "guid,3" selects
				// MODE_TEST_RESULT_DETAILS; a non-numeric suffix makes Convert throw.
				_mode = Convert.ToInt16(id.Substring(tmp + 1));
			}
			else
			{
				tmpId = id;
			}
			Test t = null;
			if (_mode == MODE_TEST_RESULT_DETAILS)
			{
				// In this mode the id names a test session, not a test.
				Guid guid = tmpId.GetGuid();
				if (guid != Guid.Empty) 
				{
                    if( feedback != null )
                        feedback(this, false, 1, this.AppUser.ResourceString( "Print.ProgressbarPrepareTestSession" ), null);
                    testSession = _dataLayer.GetTestSession(guid, new SerializeOptions());
                    if( feedback != null )
                        feedback(this, false, 2, this.AppUser.ResourceString( "Print.ProgressbarPrepareTest" ), null);
					if (testSession != null)
					{
						// The test is looked up through the session first; the id-based lookup
						// below covers a test that has been deleted.
						t = _dataLayer.GetTest(testSession , new SerializeOptions());
						if (t == null)
						{
							// if the test has been deleted, try to print the test-session anyway
							t = _dataLayer.GetTest(testSession.TestId, new SerializeOptions());
						}
					}
				}
			}
			else
			{
				Guid guid = tmpId.GetGuid();
				if (guid != Guid.Empty)
				{
                    if( feedback != null )
                        feedback(this, false, 1, this.AppUser.ResourceString( "Print.ProgressbarPrepareTest" ), null);
						t = _dataLayer.GetTest(guid, new SerializeOptions());
				}
			}
			if (t != null)
			{
				RenderTestToWriter(t, w, options, feedback);
			}
			else
			{
				// Falls back to the base rendering with the bare id when no test could be loaded,
				// including an empty or unparsable guid.
				base.RenderObjectToWriter(tmpId, languageId, options, w, feedback);
			}
			// workaround to release the reference to dataLayer, DataLayer belongs to server and 
			// must not be referenced after transactions are done.
			_dataLayer = null;
		}

		/// <summary>
		/// Override Run to render this documents to out-Stream (OutputStream)
		/// </summary>
		public override void Run(LongTermOperationFeedbackDelegate feedback)
		{
			// Run reports 100 twice: once as not finished from RenderTestToWriter when a test was
			// printed, then as finished here.
			RenderObjectToWriter(Id, LanguageId, Options, Writer, feedback);
			if (feedback != null)
				feedback(this, true, 100, null, HtmlCode.ToString());
		}

		/// <summary>
		/// Render Test t to w
		/// </summary>
		public void RenderTestToWriter(Test t, TextWriter w, PrintOptions options, LongTermOperationFeedbackDelegate feedback)
		{
			int pageNr = 0;
			// Render Headers and Footers
			if (t.PrintFooterLeft != null)
				options.FooterLeft = t.PrintFooterLeft.GetText(AppUser.LanguageId, true);
			if (t.PrintFooterRight != null)
				options.FooterRight = t.PrintFooterRight.GetText(AppUser.LanguageId, true);
			options.PrintPageNumbers = t.PrintPageNumbers;
			Options = options;
			TestSession ts = null;
			try
			{
				// A fresh session is always created first so an unprintable test falls into the
				// catch; in result-details mode it is then replaced by the loaded session.
				ts = TestSession.New(t, DataLayer, false);
				// testSession may be null here if the session lookup found nothing, but then t is
				// null too and this method is not reached from RenderObjectToWriter.
				if (_mode == MODE_TEST_RESULT_DETAILS)
					ts = testSession;
			}
			catch
			{
				// if the test is unprintable, the new session causes an exception
				ts = (_mode == MODE_TEST_RESULT_DETAILS) ? testSession : t.FrozenTestSession;
			}

			_exerciseBook.AppUser = AppUser;
			_exerciseBook.Options = options;
			_exerciseBook.DataLayer = _dataLayer;
			// FirstReport set to true makes the booklet include every task of the session.
			_exerciseBook.FirstReport = true; // print all task of the test-session
			_exerciseBook.FirstPageNr = 1;
            _exerciseBook.TotalPageNr = 1;

			_exerciseBook.RenderTestSession(ts, t, feedback, options.RenderForLearnerView);
			_exerciseBook.RenderToXML(Root);
			pageNr = _exerciseBook.Pages.Count;

			// Only full mode adds the answer pattern, evaluation pattern and question
			// documentation; simple and result-details modes print the booklet alone.
			if (_mode == MODE_FULL)
			{
				_answerPattern.AppUser = AppUser;
				_answerPattern.Options = options;
				_answerPattern.DataLayer = _dataLayer;
				_answerPattern.FirstPageNr = 1;
				// TotalPageNr is set to the pages already rendered plus one, e.g. a 4-page booklet
				// gives 5 here, so each part continues the numbering after the parts before it.
				_answerPattern.TotalPageNr = pageNr + 1;
				_answerPattern.RenderTestSession(ts, t, feedback, options.RenderForLearnerView);
				_answerPattern.RenderToXML(Root);
				pageNr += _answerPattern.Pages.Count;

				_evaluationPattern.AppUser = AppUser;
				_evaluationPattern.Options = options;
				_evaluationPattern.DataLayer = _dataLayer;
				_evaluationPattern.FirstPageNr = 1;
				_evaluationPattern.TotalPageNr = pageNr + 1;
				_evaluationPattern.RenderTestSession(ts, t, feedback, options.RenderForLearnerView);
				_evaluationPattern.RenderToXML(Root);
				pageNr += _evaluationPattern.Pages.Count;

                // The documentation part gets no DataLayer and is rendered without the
                // learner-view flag, unlike the parts before it.
                _questionDocumentation.AppUser = AppUser;
                _questionDocumentation.Options = options;
                _questionDocumentation.FirstPageNr = 1;
                _questionDocumentation.TotalPageNr = pageNr + 1;
                _questionDocumentation.RenderTestSession(ts, t, feedback);
                _questionDocumentation.RenderToXML(Root);
                pageNr += _questionDocumentation.Pages.Count;
			}

			// render catalog to Stream
			RenderToWriter(w);
			if (feedback != null)
				feedback(this, false, 100, null, HtmlCode.ToString());
		}

		/// <summary>
		/// Find the topmost parent topic with the specifically set explicit question type (learning target
		/// category type) recursively iterating the parent categories of the specified question.
		/// </summary>
        /// <param name="question">the question to find a parent topic with</param>
        /// <returns>the parent topic containing the question</returns>
        public QuestionCategoryTopic FindQuestionCategoryTopic(DataLayer dl, Question question)
        {
			return QuestionCategoryTopic.FindByQuestion(dl, question);
        }

		/// <summary>
		/// Find the learning target topic containing the specified question.
		/// </summary>
		/// <param name="question">the question to find a topic with</param>
		/// <returns>the topic containing the question</returns>
        public QuestionCategoryLearningTarget FindQuestionCategoryLearningTarget(Question question)
		{
			// Returns null when the parent category is not a learning target.
			return _dataLayer.GetQuestionParentCategory(question.Id) as QuestionCategoryLearningTarget;
		}
	}
}
