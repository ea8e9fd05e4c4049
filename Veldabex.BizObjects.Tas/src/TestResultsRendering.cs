/*
 * Builds the HTML result page for one test session as an XmlDocument and writes it, indented and
 * without an XML declaration, to a TextWriter. The list overload of RenderObjectToWriter turns an
 * ID list into a loaded session and an optional target group ID, then hands the session to
 * RenderResults. RenderResults first fills CurrentTest, CurrentTestSession, AppUser, UserId and
 * NavigationLanguage, because TargetGroupId, ResourceString, GetCultureInfo and
 * RenderWrongQuestions read those fields instead of taking parameters. It then chooses between
 * poll or feedback text, a hidden-results message and a full score report, filling author-written
 * placeholder text in the same way in two places and passing it through RenderTrainingInfo. Small
 * static helpers build the table, row, cell and rule elements that every section is assembled
 * from.
 */
using Export;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Tests;
using Veldabex.Core.Interfaces;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Renderer to create the HTML code for the result page of a test
    /// </summary>
    public class TestResultsRendering : PrintRendering
    {
        #region Private Constants

        /// <summary>
        /// Both uses in this class log at debug level and record exceptions that rendering
        /// swallows: a missing expiration row, or an IndexOutOfRangeException while filling
        /// training placeholders.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(TestResultsRendering));

        #endregion

        #region Private Variables and Properties

        /// <summary>
        /// Set by RenderResults from the session with NoContent options. It is read by
        /// TargetGroupId for the lookup, for the learner-facing title, and to decide whether wrong
        /// questions are listed.
        /// </summary>
        private Test _currentTest = null;
        public Test CurrentTest
        {
            get { return _currentTest; }
            set { _currentTest = value; }
        }
        /// <summary>
        /// Set by RenderResults and read by RenderWrongQuestions, so that method only works after
        /// RenderResults has assigned a session.
        /// </summary>
        private TestSession _currentTestSession = null;
        public TestSession CurrentTestSession
        {
            get { return _currentTestSession; }
            set { _currentTestSession = value; }
        }
        /// <summary>
        /// When this is already non-empty, RenderResults keeps it and skips the target group
        /// lookup. Otherwise it is filled from titleForLearners, or from title when that column is
        /// empty.
        /// </summary>
        private string _targetGroupName = string.Empty;
        public string TargetGroupName
        {
            get { return _targetGroupName; }
            set { _targetGroupName = value; }
        }
        private string _targetGroupId = string.Empty;
        /// <summary>
        /// Lazily resolves the target group of the current test for the current user and caches it.
        /// It queries only while the cached value is empty and CurrentTest, AppUser and a positive
        /// UserId are all present. A value passed as the second ID to RenderObjectToWriter is
        /// written straight into the field and so bypasses the query. The cached value stays for
        /// later calls on the same instance.
        /// </summary>
        private string TargetGroupId
        {
            get
            {
                if (string.IsNullOrEmpty(_targetGroupId) && CurrentTest!=null && AppUser != null && UserId > 0)
                {
                    // The query uses the test ID, the user's MandantId and UserId. When several
                    // rows come back, only the first row's ATTR_ID column is used.
                    DataTable dt = BOTargetGroup.SelectByTestID(CurrentTest.Id.Value, AppUser.MandantId, UserId);
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        _targetGroupId = dt.Rows[0][ATTR_ID].ToString();
                    }
                }
                return _targetGroupId;
            }
        }

        /// <summary>
        /// Language ID used for resource strings and date formats. RenderResults overwrites it from
        /// PrintOptions.NavigationLanguageId on every call. A value below zero makes ResourceString
        /// and GetCultureInfo fall back to the user's own settings.
        /// </summary>
        private int _navigationLanguage = 0;
        public int NavigationLanguage
        {
            get { return _navigationLanguage; }
            set { _navigationLanguage = value; }
        }


        #endregion

        #region Public Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultsRendering" /> class.
        /// </summary>
        public TestResultsRendering(DataLayer dataLayer)
            : base(dataLayer)
        {
        }

        #endregion

        #region Public Methods
        #region Helper Methods
        /// <summary>
        /// Wraps the single ID, which is a test session ID, in a one-element list so that both
        /// overloads share one path.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            List<String> ids = new List<string>();
            ids.Add(id);
            RenderObjectToWriter(ids, languageId, options, w, feedback);
        }

        /// <summary>
        /// Reads ids[0] as the test session ID and an optional ids[1] as the target group ID. It
        /// then loads the session and renders it with the test name row on and no sections skipped.
        /// An empty list, an empty first ID, or an ID equal to the text form of Guid.Empty leaves
        /// the session null, and RenderResults then writes nothing. A first ID that is not GUID
        /// text makes the Guid constructor throw a FormatException.
        /// </summary>
        public override void RenderObjectToWriter(List<string> ids, int languageId, PrintOptions options, TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Options is stored before loading because RenderResults and RenderWrongQuestions read
            // it. RenderResults stores it again from its own parameter.
            Options = options;

            // the ID of the test session is passed here
            string testSessionId = ids.Count > 0 ? ids[0] : string.Empty;
            // A second ID replaces the lazy target group lookup for this render.
            if (ids.Count > 1)
                _targetGroupId = ids[1];

            TestSession testSession = null;
            if (!String.IsNullOrEmpty(testSessionId))
            {
                // The comparison is on strings, so only the exact default text form of Guid.Empty
                // is treated as "no session".
                string id = testSessionId.ToString();
                Guid empty = Guid.Empty;
                if (id != empty.ToString())
                {
                    testSession = _dataLayer.GetTestSession(new Guid(testSessionId), new SerializeOptions());
                }
            }
            // Requests the test name row, keeps headline, results and summary shown, and leaves
            // the wrong-question list off.
            RenderResults(testSession, w, options, this.AppUser, true, false, false, false, false);
        }

        /// <summary>
        /// Returns result HTML of a single test session
        /// </summary>
        /// <param name="testSession">One session that shall be rendered</param>
        /// <param name="w">the Text writer to produce the result</param>
        /// <param name="options">printing options</param>
        /// <param name="appUser">IAppUser of a learner without specific language selection</param>
        /// <param name="renderTestName"></param>
        /// <param name="skipHeadline"></param>
        /// <param name="skipResults"></param>
        /// <param name="skipSummary"></param>
        /// <param name="displayWrongQuestions">toggle if the wrong answered questions shall be displayed</param>
        public void RenderResults(TestSession testSession, TextWriter w, PrintOptions options, IAppUser appUser, bool renderTestName, bool skipHeadline, bool skipResults, bool skipSummary, bool displayWrongQuestions)
        {
            // A null session returns before any state is touched and writes nothing to the writer.
            // From here on, per-call state goes into instance fields first, since later helpers
            // read those fields.
            if (testSession == null)
                return;

            Options = options;
            CurrentTestSession = testSession;
            // CurrentTest is loaded with NoContent options and supplies the learner title and the
            // ShowWrongQuestions setting. The branches below load the test a second time, into a
            // local, with QuickTestInfo options.
            CurrentTest = _dataLayer.GetTest(testSession, SerializeOptions.NoContent);
            // The cast needs the concrete AppUser type; any other IAppUser implementation throws
            // an InvalidCastException here.
            AppUser = (AppUser)appUser;

            // UserId is replaced only when the session carries a user. Otherwise the instance
            // keeps the UserId it already had, and that value still drives the target group
            // lookup.
            if (testSession.UserId != null)
                UserId = (int)testSession.UserId;
            NavigationLanguage = options.NavigationLanguageId;

            // This preference list is used only for the topic names placed into [topic]. The
            // results table passes NavigationLanguage directly to GetText instead.
            LanguagePrefs l = new LanguagePrefs();
            l.AddPreferredLanguage(NavigationLanguage);

            String strLearnerFullname = string.Empty;
            // The learner name is read from the user row only with the database data layer, as
            // first name and last name joined by a space.
            if (testSession.UserId != null && _dataLayer is DataLayerDb)
            {
                DataRow dr = BOUser.SelectByID((int)testSession.UserId);
                if (dr != null)
                {
                    string eDivName = dr["descUserCn"].ToString();
                    String strDivision = dr["division"].ToString();
                    String strArea = dr["area"].ToString();
                    strLearnerFullname = dr["firstname"].ToString() + " " + dr["lastname"].ToString();
                }
            }
            // Non-database data layers, and users with no row, always take the name of the passed
            // user.
            if (strLearnerFullname == String.Empty)
                strLearnerFullname = appUser.Name;

            // Reading TargetGroupId here may run its own query first. Its result is only used when
            // no name was set beforehand.
            if (String.IsNullOrEmpty(TargetGroupName) && TargetGroupId != String.Empty)
            {
                DataRow targetGroup = BOTargetGroup.SelectByID(TargetGroupId);
                if (targetGroup != null)
                {
                    TargetGroupName = targetGroup["titleForLearners"].ToString();
                    if (TargetGroupName == String.Empty)
                        TargetGroupName = targetGroup["title"].ToString();
                }
            }

            int executionCount = testSession.GetNumberOfExecutionCount(_dataLayer);
            bool showResultBody = false;
            bool showResultFooter = false;
            Test test = null;

            string resultHeadline = string.Empty;
            string resultHeadlineStyle = "";
            string endDate = string.Empty;
            if (testSession != null)
            {
                // endDate starts with a space followed by the session end date in the short date
                // pattern of the navigation language's culture. It stays empty when the session
                // has no end date.
                if (testSession.EndDate != null)
                    endDate += " " + testSession.EndDate.Value.ToString("d", GetCultureInfo(NavigationLanguage));
            }
            
            if (testSession != null)
            { 
                // For a database-backed session with a user, an expiration date for this test and
                // user is appended to endDate as a red span. The span is markup, so endDate has to
                // be inserted with the XML option of ValueColumn to become an element. When the
                // query returns no rows, Rows[0] throws, the catch logs it at debug level, and the
                // date stays without expiration info.
                if(testSession.UserId != null && _dataLayer is DataLayerDb)
                {
                    try
                    {
                        Mandator mandator = GetMandator;
                        DataRow drExpired = BOExpiredItems.GetItemsForExpiration(mandator, testSession.TestId, (int)testSession.UserId).Rows[0];
                        if (!drExpired.IsNull("expirationDate"))
                        {
                            // The resource text is a format string whose {0} receives the raw
                            // expirationDate value, formatted by that value's own ToString.
                            String strExpirationInfo = String.Format(appUser.ResourceString("TestResultsRendering.ExpirationDate"), drExpired["expirationDate"]);
                            endDate += " " + "<span style=\"color:#FF0000;\">" + strExpirationInfo + "</span>";
                        }
                    }
                    catch (Exception e) // no DB entry exists for this test
                    {
                        log.Debug("Caught exception; probably user had no entry for given test in tblStatusUserItemOverride", e);
                    }
                }
            }
            string testTitle = string.Empty;
            string testResultHeadline = string.Empty;
            string scoring = string.Empty;
            string scoringPasslevel = string.Empty;
            string correctQuestions = string.Empty;
            string wrongQuestions = string.Empty;
            String gradeString = string.Empty;

            // the xhtml-xmldocument
            XmlDocument xhtml = new XmlDocument();

            // Creating print root node
            XmlElement mainDiv = xhtml.CreateElement("DIV");
            // Every section below is appended to this DIV, which becomes the document's only root.
            // A session that is not finished skips every section and yields an empty DIV with the
            // TestResultContent class.
            mainDiv.SetAttribute(ATTR_CLASS, "TestResultContent");
            
            // Only finished sessions get content. Polls and feedback sessions show either the
            // author's result text or a fixed closing message. All other modes show either a
            // closing message, when results are hidden, or the score report.
            if (testSession.State == TestSession.TestSessionState.Finished)
            {
                // Test is finished or aborted
                // Do we have a poll?
                if ((testSession.Mode == TestSession.TestSessionMode.Poll)
                    || (testSession.Mode == TestSession.TestSessionMode.Feedback))
                {
                    // Poll
                    test = _dataLayer.GetTest(testSession, SerializeOptions.QuickTestInfo);

                    // The author's text is used only when the test opts out of the standard text
                    // and that text is non-empty. Placeholders are filled by plain string
                    // replacement. The learner name and the topic list are XML-escaped because the
                    // result is parsed as XML below.
                    if (test != null && !test.UseStandardResultPageText && !String.IsNullOrEmpty(test.ResultPageText))
                    {
                        String printContent = test.ResultPageText.Replace("[correct questions]", correctQuestions);
                        printContent = printContent.Replace("[number of questions]", testSession.GetQuestionCount().ToString());
                        printContent = printContent.Replace("[name]", SecurityElement.Escape(strLearnerFullname));

                        // [date] comes from the end date of the current part, not the session.
                        // Without a part end date, the placeholder text stays in the output.
                        if (testSession.CurrentPart.EndDate != null)
                            printContent = printContent.Replace("[date]", testSession.CurrentPart.EndDate.Value.ToString("d", GetCultureInfo(NavigationLanguage)));

                        // find and replace Topic Info
                        StringBuilder s = new StringBuilder();
                        // Topic IDs are collected across all parts in order of first appearance,
                        // so each topic is named once however many questions share it. The names
                        // are joined by ", "; for example, questions on topics A, B and A give "A,
                        // B".
                        List<Guid> topicIds = new List<Guid>();
                        foreach (TestSessionPart tsp in testSession.Parts)
                        {
                            foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                            {
                                if (tsq != null)
                                {
                                    Guid topicId = (Guid)tsq.TopicId;
                                    if (!topicIds.Contains(topicId))
                                        topicIds.Add(topicId);
                                }
                            }
                        }

                        foreach (Guid topicGuid in topicIds)
                        {
                            if (s.Length > 0)
                                s.Append(", ");
                            // When the lookup yields no QuestionCategoryTopic, the as cast gives
                            // null and no name is appended for that ID.
                            QuestionCategoryTopic topic = _dataLayer.GetSingleQuestionCategory(topicGuid) as QuestionCategoryTopic;
                            if (topic != null)
                            {
                                s.Append(topic.Name.GetText(l));
                            }
                        }
                        printContent = printContent.Replace("[topic]", SecurityElement.Escape(s.ToString()));
                        XmlElement printContentElement = xhtml.CreateElement("P");
                        // Replacing "o:p>" turns tags such as <o:p> and </o:p> into <p> and </p>.
                        // Left alone, the undeclared prefix o would make the InnerXml assignment
                        // throw.
                        printContent = printContent.Replace("o:p>", "p>");
                        // Seminar Training Info
                        printContent = RenderTrainingInfo(printContent, testSession.TrainingId, testSession.TrainerId, AppUser);
                        // The training placeholders are filled before this parse, so their values
                        // become part of the XML; RenderTrainingInfo escapes the title and trainer
                        // names it inserts. The whole text must be well-formed XML, because an
                        // XmlException here is not caught.
                        printContentElement.InnerXml = printContent;           
                        mainDiv.AppendChild(printContentElement);
                    }
                    else if (testSession.Mode == TestSession.TestSessionMode.Feedback)
                        resultHeadline = ResourceString(NavigationLanguage, "Learner.Test.FeedbackFinalMessage");
                    else
                        resultHeadline = ResourceString(NavigationLanguage, "Learner.Test.PollFinalMessage");
                }
                // or do we have an exam or test?
                else
                {
                    // Results are hidden only when ShowResults is off and the render targets the
                    // learner view or the Tas player; any other target still gets the full report.
                    // The message key depends on the learner view flag, and the four BR elements
                    // push the message down the page.
                    if (!testSession.ShowResults && (options.RenderForLearnerView || options.RenderForTasPlayer))
                    {
                        resultHeadline = ResourceString(NavigationLanguage, options.RenderForLearnerView ? "Learner.Test.ResultsFinalMessage" : "AdminTool.Test.ResultsFinalMessage");

                        resultHeadlineStyle += "width: 100%; valign: middle; TEXT-ALIGN: center";

                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));
                    }
                    else
                    {
                        // showResultBody turns on the learner, results and summary sections
                        // further down. The test loaded here decides through its result page
                        // settings which layout those sections use.
                        showResultBody = true;
                        test = _dataLayer.GetTest(testSession, SerializeOptions.QuickTestInfo);

                        testTitle = CurrentTest != null ? CurrentTest.TitleForLearners : string.Empty;
                        // Modes other than exam and exercise leave this prefix empty, so the test
                        // name row then starts with a space.
                        if (testSession.Mode == TestSession.TestSessionMode.Exam)
                            testResultHeadline = ResourceString(NavigationLanguage, "TasWebPlayerResults.Exam") + ": ";
                        else if (testSession.Mode == TestSession.TestSessionMode.Exercise)
                            testResultHeadline = ResourceString(NavigationLanguage, "TasWebPlayerResults.Exercise") + ": ";

                        // With author text, showResultFooter is set and the headline is the bare
                        // title. Otherwise the standard headline gets the title appended in
                        // quotes: a title Math adds a space and "Math" in double quotes.
                        if (test != null && !String.IsNullOrEmpty(test.ResultPageText) && !test.UseStandardResultPageText)
                        {
                            showResultFooter = true;
                            resultHeadline = testTitle;
                        }
                        else
                        {
                            resultHeadline = ResourceString(NavigationLanguage, "TasWebPlayer.ResultHeadline");
                            resultHeadline += (testTitle != String.Empty) ? " \"" + testTitle + "\"" : String.Empty;
                        }

                        // present the scoring results
                        scoring = "- " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultPercentage") + ": " + testSession.GetScoringPercentage().ToString() + "%";
                        // scoringPasslevel starts with "- ". Its later uses call Replace("-", ""),
                        // which removes every hyphen, including any inside the translated text,
                        // and leaves a leading space.
                        if (testSession.Passed(_dataLayer))
                            scoringPasslevel = "- " + ResourceString(NavigationLanguage, "TasWebPlayer.Passed");
                        else
                            scoringPasslevel = "- " + ResourceString(NavigationLanguage, "TasWebPlayer.NotPassed");

                        // present the question result
                        correctQuestions = testSession.GetCorrectQuestionCount().ToString();
                        // Despite its name, wrongQuestions holds the total question count.
                        // Together with correctQuestions it fills [number of questions] and
                        // [correct questions] in the Tas player author text.
                        wrongQuestions = testSession.GetQuestionCount().ToString();

                        // gradeString stays empty unless grading is on and the grade has a name.
                        // An empty value later suppresses the grade paragraph.
                        if (testSession.UseGrading) // the grade
                        {
                            TestGrade grade = testSession.GetGrade();
                            if (grade != null && grade.Name != null)
                            {
                                gradeString = ResourceString(NavigationLanguage, "AdminTool.Test.Grade") + ": " + grade.Name.GetText(NavigationLanguage);
                            }
                            else
                            {
                                gradeString = String.Empty;
                            }
                        }
                        else
                            gradeString = String.Empty;
                    }
                }
            }

            // the headline
            if (!skipHeadline && (test != null ? test.UseStandardResultPageText : !String.IsNullOrEmpty(resultHeadline)))
            {
                // The headline block is entered only when the headline is not skipped. If a test
                // was loaded, the test must also use the standard result text; if none was loaded,
                // a headline must have been set. So a report with author text shows no headline
                // here, while the hidden-results message, which loads no test, does. The table is
                // full width and ends with a 15 px spacer row.
                XmlElement testHeader = CreateTable(xhtml, String.Empty, "100%", String.Empty);
                mainDiv.AppendChild(testHeader);

                XmlElement headerRow = ValueRow(xhtml);
                testHeader.AppendChild(headerRow);

                XmlElement headerRowColumn = ValueColumn(xhtml, 0, ResultStyles.HeadlineCSS, String.Empty, resultHeadline);
                headerRow.AppendChild(headerRowColumn);

                // subtitle
                if (showResultFooter)
                {
                    XmlElement subheaderRow = ValueRow(xhtml);
                    testHeader.AppendChild(subheaderRow);

                    XmlElement subheaderRowColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, resultHeadlineStyle, ResourceString(NavigationLanguage, options.RenderForLearnerView ? "TasWebPlayer.ResultsSubTitle" : "AdminTool.Test.ResultsSubTitle"));
                    subheaderRow.AppendChild(subheaderRowColumn);
                }

                testHeader.AppendChild(EmptyRow(xhtml, "", 5, 15));
            }

            // the name of an individual learner and test
            if (showResultBody)
            {
                // show learner detail unless there is a specific result text
                if (test == null || !showResultFooter)
                {
                    // Three layouts follow. Without author text, a detailed learner table is
                    // built. With author text on the Tas player, the substituted author text is
                    // shown. With author text for any other target, a compact learner table is
                    // built.
                    XmlElement userDataTable = CreateTable(xhtml, ResultStyles.UserDataTableCSS, String.Empty, String.Empty);
                    mainDiv.AppendChild(userDataTable);

                    XmlElement nameRow;
                    XmlElement nameColumn;

                    // The name row and the target group row are only added when their values are
                    // non-empty. The date row is always added.
                    if (!String.IsNullOrEmpty(strLearnerFullname))
                    {
                        XmlElement nameNameRow = ValueRow(xhtml);
                        userDataTable.AppendChild(nameNameRow);
                        XmlElement nameNameRowHeaderColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, "margin: 0px;width: 50px;", ResourceStringWithSeparator("AdminTool.General.Label.Name"));
                        nameNameRow.AppendChild(nameNameRowHeaderColumn);
                        nameNameRowHeaderColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, String.Empty, strLearnerFullname);
                        nameNameRow.AppendChild(nameNameRowHeaderColumn);
                    }
                    userDataTable.AppendChild(EmptyRow(xhtml, "", 5, 15));

                    if (!String.IsNullOrEmpty(TargetGroupName))
                    {
                        XmlElement nameTargetGroupRow = ValueRow(xhtml);
                        userDataTable.AppendChild(nameTargetGroupRow);
                        XmlElement nameTargetGroupRowHeaderColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, "width: 50px;", ResourceStringWithSeparator("AdminTool.General.Label.TargetGroup"));
                        nameTargetGroupRow.AppendChild(nameTargetGroupRowHeaderColumn);
                        nameTargetGroupRowHeaderColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, String.Empty, TargetGroupName);
                        nameTargetGroupRow.AppendChild(nameTargetGroupRowHeaderColumn);
                    }
                    // the date of the test
                    nameRow = ValueRow(xhtml);
                    userDataTable.AppendChild(nameRow);
                    nameColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, "width: 50px;", ResourceStringWithSeparator("TestResultsRendering.TestDate"));
                    nameRow.AppendChild(nameColumn);
                    // endDate may hold the expiration span, so it is inserted as XML here to
                    // become markup instead of escaped text.
                    nameColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, String.Empty, endDate, String.Empty, true);
                    nameRow.AppendChild(nameColumn);

                    userDataTable.AppendChild(EmptyRow(xhtml, "", 5, 30));
                    // title of test

                    if (renderTestName)
                    {
                        XmlElement nameRow2 = ValueRow(xhtml);
                        userDataTable.AppendChild(nameRow2);
                        // The test name row spans two columns and allows wrapping, unlike the 50
                        // px label cells above it.
                        XmlElement nameColumn2 = ValueColumn(xhtml, 2, ResultStyles.UserDataCSS, "white-space: normal;", testResultHeadline + " " + testTitle);
                        nameRow2.AppendChild(nameColumn2);

                        userDataTable.AppendChild(EmptyRow(xhtml, "", 5, 15));
                    }
                }
                else if (Options.RenderForTasPlayer && (showResultFooter))
                {
                    // The same replacement as for poll text, with two more placeholders.
                    // [percentage] gets the session scoring percentage plus "%", and [test result]
                    // gets the pass text with its dash removed.
                    String printContent = test.ResultPageText.Replace("[correct questions]", correctQuestions);
                    printContent = printContent.Replace("[number of questions]", wrongQuestions);
                    printContent = printContent.Replace("[name]", SecurityElement.Escape(strLearnerFullname));

                    if (testSession.CurrentPart.EndDate != null)
                        printContent = printContent.Replace("[date]", testSession.CurrentPart.EndDate.Value.ToString("d", GetCultureInfo(NavigationLanguage)));

                    // find and replace Topic Info
                    StringBuilder s = new StringBuilder();
                    List<Guid> topicIds = new List<Guid>();
                    foreach (TestSessionPart tsp in testSession.Parts)
                    {
                        foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                        {
                            if (tsq != null)
                            {
                                Guid topicId = (Guid)tsq.TopicId;
                                if (!topicIds.Contains(topicId))
                                    topicIds.Add(topicId);
                            }
                        }
                    }

                    foreach (Guid topicGuid in topicIds)
                    {
                        if (s.Length > 0)
                            s.Append(", ");
                        QuestionCategoryTopic topic = _dataLayer.GetSingleQuestionCategory(topicGuid) as QuestionCategoryTopic;
                        if (topic != null)
                        {
                            s.Append(topic.Name.GetText(l));
                        }
                    }


                    printContent = printContent.Replace("[topic]", SecurityElement.Escape(s.ToString()));
                    // The percentage uses the value's default string followed directly by "%",
                    // with no space, for example "78%".
                    printContent = printContent.Replace("[percentage]", testSession.GetScoringPercentage().ToString() + "%");
                    printContent = printContent.Replace("[test result]", scoringPasslevel.Replace("-", ""));

                    // Seminar Training Info
                    XmlElement printContentElement = xhtml.CreateElement("P");
                    printContent = printContent.Replace("o:p>", "p>");
                    printContent = RenderTrainingInfo(printContent, testSession.TrainingId, testSession.TrainerId, AppUser);
                    printContentElement.InnerXml = printContent;
                    mainDiv.AppendChild(printContentElement);
                }
                else
                {
                    // user data table
                    XmlElement userDataTable = CreateTable(xhtml, ResultStyles.UserDataTableCSS, String.Empty, String.Empty);
                    // The compact table repeats the name, date and optional test name rows. Its
                    // zero-height spacer rows take the &nbsp; branch of EmptyRow.
                    mainDiv.AppendChild(userDataTable);

                    XmlElement nameRow = ValueRow(xhtml);
                    userDataTable.AppendChild(nameRow);

                    XmlElement nameColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, "margin-top: 30px; margin-bottom: 0px;width: 50px;", ResourceStringWithSeparator("AdminTool.General.Label.Name"));
                    nameRow.AppendChild(nameColumn);
                    nameColumn = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, String.Empty, strLearnerFullname);
                    nameRow.AppendChild(nameColumn);

                    userDataTable.AppendChild(EmptyRow(xhtml, "", 5, 0));

                    XmlElement nameRow2 = ValueRow(xhtml);
                    userDataTable.AppendChild(nameRow2);
                    XmlElement nameColumn2 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, String.Empty, ResourceStringWithSeparator("TestResultsRendering.TestDate"));
                    nameRow2.AppendChild(nameColumn2);
                    nameColumn2 = ValueColumn(xhtml, 0, ResultStyles.UserDataCSS, String.Empty, endDate);
                    nameRow2.AppendChild(nameColumn2);

                    userDataTable.AppendChild(EmptyRow(xhtml, "", 5, 0));

                    if (renderTestName)
                    {
                        XmlElement nameRow3 = ValueRow(xhtml);
                        userDataTable.AppendChild(nameRow3);
                        XmlElement nameColumn3 = ValueColumn(xhtml, 2, ResultStyles.UserDataCSS, "white-space: normal;", testResultHeadline + " " + testTitle);
                        nameRow3.AppendChild(nameColumn3);

                        userDataTable.AppendChild(EmptyRow(xhtml, "", 5, 0));
                    }
                }

                // result table
                XmlElement testResultTable = CreateTable(xhtml, ResultStyles.ContentDataTableCSS, "100%", String.Empty);
                // These sum the topic rows shown below and feed the total line of the summary.
                // They stay 0 when the results block is skipped or neither calculation mode
                // matches, and the total points cell is then left out.
                int subtotalInt = 0;
                int subTotalMaxPoints = 0;
                // && binds tighter than ||, so this block runs when both skipResults and
                // showResultFooter are false, or whenever the output is not for the Tas player.
                // For example, a Tas player render with author text skips it, while a render for
                // another target shows it even when skipResults is true.
                if (!skipResults && !showResultFooter || !Options.RenderForTasPlayer)
                {
                    // test results
                    XmlElement testResultRow = ValueRow(xhtml);
                    // The header row holds Topic, Points and Percentage, followed by a five-column
                    // spacer. These three header cells use the one-argument ResourceString, unlike
                    // the language-aware calls elsewhere.
                    XmlElement testResultColumn = ValueColumn(xhtml, 0, ResultStyles.ResultsCSS, String.Empty, ResourceString("TestResultsRendering.Topic"));
                    testResultRow.AppendChild(testResultColumn);
                    testResultColumn = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, String.Empty, ResourceString("TestResultsRendering.Points"));
                    testResultRow.AppendChild(testResultColumn);
                    testResultColumn = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, String.Empty, ResourceString("TestResultsRendering.Percentage"));
                    testResultRow.AppendChild(testResultColumn);
                    testResultTable.AppendChild(testResultRow);

                    testResultTable.AppendChild(EmptyRow(xhtml, "", 5, 0));
                    // In topic mode, each key of the question count dictionary gets one row: the
                    // score, the ResultOf text, the maximum, and the stored percentage. The other
                    // dictionaries are read by indexer, so each must contain every topic key, or a
                    // KeyNotFoundException is thrown.
                    if (testSession.ResultCalculationMode == TestSession.TestResultCalulcationMode.ByTopic)
                    {
                        Dictionary<Guid, int> TopicsQuestionCount = testSession.GetTopicsQuestionCount();
                        Dictionary<Guid, int> TopicsCorrectQuestionCount = testSession.GetTopicsCorrectQuestionCount();
                        Dictionary<Guid, int> TopicsScoreMax = testSession.GetTopicScoreMax();
                        Dictionary<Guid, int> TopicsScore = testSession.GetTopicScore();
                        Dictionary<Guid, double> TopicsScorePercentage = testSession.GetTopicsScorePercentage();

                        foreach (Guid topicGuid in TopicsQuestionCount.Keys)
                        {
                            XmlElement testResultRow2 = ValueRow(xhtml);
                            string topicName = string.Empty;
                            // The empty topic ID gets a blank name. A topic that no longer
                            // resolves is labelled with the TopicDeleted text.
                            if (topicGuid != Guid.Empty)
                            {
                                QuestionCategoryTopic topic = _dataLayer.GetSingleQuestionCategory(topicGuid) as QuestionCategoryTopic;
                                if (topic != null)
                                {
                                    topicName = topic.Name.GetText(NavigationLanguage);
                                }
                                else
                                {
                                    topicName = ResourceString(NavigationLanguage, "AdminTool.Test.TopicDeleted");
                                }
                            }
                            XmlElement testResultColumn2 = ValueColumn(xhtml, 0, ResultStyles.TopicColumnCSS, String.Empty, topicName);
                            // nowrap keeps long topic names on one line within the cell.
                            testResultColumn2.SetAttribute("nowrap", "true");
                            testResultRow2.AppendChild(testResultColumn2);

                            string testResultValue = TopicsScore[topicGuid] + " " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultOf") + " " + TopicsScoreMax[topicGuid];
                            XmlElement testResultColumn3 = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, String.Empty, testResultValue, String.Empty);
                            testResultRow2.AppendChild(testResultColumn3);

                            string testResultValuePercent = String.Empty;
                            subtotalInt += WELRODOR.Utils.CommonHelper.GetInt(TopicsScore[topicGuid], 0);
                            subTotalMaxPoints += WELRODOR.Utils.CommonHelper.GetInt(TopicsScoreMax[topicGuid], 0);

                            double topicPercen = TopicsScorePercentage[topicGuid];

                            // The percentage is printed with the double's default formatting in
                            // the current culture, followed by " % ".
                            testResultValuePercent = topicPercen + " % ";
                            XmlElement testResultColumn4 = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, String.Empty, testResultValuePercent, String.Empty);
                            testResultRow2.AppendChild(testResultColumn4);

                            testResultTable.AppendChild(testResultRow2);
                        }
                        // Sub Total
                        testResultTable.AppendChild(HrRow(xhtml, 3, 1));
                    }
                    else if (testSession.ResultCalculationMode == TestSession.TestResultCalulcationMode.BySubjectGroup)
                    {
                        // Subject groups are built from the questions of all parts; each group ID
                        // maps to its distinct topic IDs in order of first appearance. A topic
                        // whose questions fall into two groups is listed, and counted in the
                        // totals, under both.
                        Dictionary<Guid, List<Guid>> SubjectGroups = new Dictionary<Guid, List<Guid>>();

                        Dictionary<Guid, int> TopicsQuestionCount = testSession.GetTopicsQuestionCount();
                        Dictionary<Guid, int> TopicsCorrectQuestionCount = testSession.GetTopicsCorrectQuestionCount();
                        Dictionary<Guid, double> topicsScorePercentage = testSession.GetTopicsScorePercentage();
                        Dictionary<Guid, double> subjectGroupScorePercentage = testSession.GetSubjectGroupScorePercentage();
                        Dictionary<Guid, int> topicScoreMax = testSession.GetTopicScoreMax();
                        Dictionary<Guid, int> topicScore = testSession.GetTopicScore();
                        
                        foreach (TestSessionPart tsp in testSession.Parts)
                        {
                            foreach (TestSessionQuestion tsq in tsp.SessionQuestions)
                            {
                                if (SubjectGroups.ContainsKey(tsq.SubjectGroupId))
                                {
                                    if (!SubjectGroups[tsq.SubjectGroupId].Contains(tsq.TopicId))
                                    {
                                        SubjectGroups[tsq.SubjectGroupId].Add(tsq.TopicId);
                                    }
                                }
                                else
                                {
                                    // The first question seen for a group creates that group's
                                    // list, starting with its topic.
                                    SubjectGroups[tsq.SubjectGroupId] = new List<Guid>();
                                    SubjectGroups[tsq.SubjectGroupId].Add(tsq.TopicId);
                                }
                            }
                        }


                        foreach (Guid subjectGroupGuid in SubjectGroups.Keys)
                        {
                            // cnt marks the first topic of each group. The group name row,
                            // spanning four columns, is therefore emitted once, before the group's
                            // topic rows. A group whose category does not resolve gets no name
                            // row.
                            int cnt = 1;
                            int testScoreInside = 0;
                            int topicMaxScoreInside = 0;
                            foreach (Guid topicGuid in SubjectGroups[subjectGroupGuid])
                            {
                                XmlElement testResultRow2 = ValueRow(xhtml);

                                string catName1 = string.Empty;
                                if (SubjectGroups.Keys.Count >= 1)
                                {
                                    QuestionCategory qc = _dataLayer.GetSingleQuestionCategory(subjectGroupGuid);
                                    if (qc != null)
                                    {
                                        if (cnt == 1)
                                        {
                                            catName1 = qc.Name.GetText(NavigationLanguage) + ":";
                                            XmlElement testResultRowCat = ValueRow(xhtml);
                                            XmlElement testResultRowCatColumn = ValueColumn(xhtml, 4, ResultStyles.TopicColumnCSS, String.Empty, catName1);
                                            testResultRowCat.AppendChild(testResultRowCatColumn);
                                            testResultTable.AppendChild(testResultRowCat);
                                        }
                                    }
                                }

                                string topicName = string.Empty;
                                if (topicGuid != Guid.Empty)
                                {
                                    QuestionCategoryTopic topic = _dataLayer.GetSingleQuestionCategory(topicGuid) as QuestionCategoryTopic;
                                    // Same naming rule as topic mode: blank for the empty ID, the
                                    // TopicDeleted text when unresolved. Names are indented by 10
                                    // px under the group.
                                    topicName = topic != null ? topic.Name.GetText(NavigationLanguage) : ResourceString(NavigationLanguage, "AdminTool.Test.TopicDeleted");
                                }
                                XmlElement testResultColumn2 = ValueColumn(xhtml, 0, ResultStyles.TopicColumnCSS, "padding-left: 10px;", topicName);
                                testResultColumn2.SetAttribute("nowrap", "true");
                                testResultRow2.AppendChild(testResultColumn2);

                                string testResultValue = topicScore[topicGuid] + " " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultOf") + " " + topicScoreMax[topicGuid];
                                XmlElement testResultColumn3 = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, String.Empty, testResultValue, String.Empty);
                                testResultRow2.AppendChild(testResultColumn3);

                                double topicPercen = topicsScorePercentage[topicGuid];
                                string testResultValuePercent = topicPercen + " % ";
                                XmlElement testResultColumn4 = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, String.Empty, testResultValuePercent, String.Empty);
                                testResultRow2.AppendChild(testResultColumn4);

                                // The Inside totals feed this group's subtotal row.
                                // subTotalMaxPoints grows per topic, while subtotalInt grows once
                                // per group by the group score. Both therefore end as sums over
                                // every topic row shown.
                                testScoreInside += topicScore[topicGuid];
                                topicMaxScoreInside += topicScoreMax[topicGuid];

                                subTotalMaxPoints += WELRODOR.Utils.CommonHelper.GetInt(topicScoreMax[topicGuid], 0);

                                cnt += 1;

                                testResultTable.AppendChild(testResultRow2);
                            }
                            testResultTable.AppendChild(HrRow(xhtml, 3, 1));
                            XmlElement rowSubTotal = ValueRow(xhtml);

                            // Each group ends with a rule, a Sum row with the group totals, and
                            // the group's own percentage from GetSubjectGroupScorePercentage, then
                            // a 30 px spacer. The table closes with a 3 px rule.
                            XmlElement subTotalColumn2 = ValueColumn(xhtml, 0, ResultStyles.TopicColumnCSS, "padding-left: 10px;", ResourceString(NavigationLanguage, options.RenderForLearnerView ? "Learner.Test.Sum" : "AdminTool.Test.Sum") + ":");
                            rowSubTotal.AppendChild(subTotalColumn2);

                            XmlElement testResultColumn6 = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, String.Empty, testScoreInside + " " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultOf") + " " + topicMaxScoreInside, String.Empty);
                            rowSubTotal.AppendChild(testResultColumn6);

                            XmlElement subTotalColumn3 = ValueColumn(xhtml, 0, ResultStyles.ColumnCSS, String.Empty, subjectGroupScorePercentage[subjectGroupGuid] + " %", String.Empty);
                            rowSubTotal.AppendChild(subTotalColumn3);

                            testResultTable.AppendChild(rowSubTotal);
                            testResultTable.AppendChild(EmptyRow(xhtml, "", 5, 30));
                            subtotalInt += testScoreInside;

                        }
                        testResultTable.AppendChild(HrRow(xhtml, 3, 3));
                    }
                    // The results table is attached to the page only here, so when this block is
                    // skipped the table stays detached.
                    mainDiv.AppendChild(testResultTable);
                }

                // render the total result if skipSummary is false (default)
                if (!skipSummary && !showResultFooter || !Options.RenderForTasPlayer)
                {
                    // test summary
                    XmlElement testSummaryRow = ValueRow(xhtml);

                    // This summary block runs under the same precedence as the results block, with
                    // skipSummary in place of skipResults.
                    string endDateFormatted = "";
                    DateTime shortDateTime;
                    // A missing end date selects the TotalResult text without a date. Otherwise
                    // TotalResultDate receives the short date as its {0} argument.
                    if (testSession.EndDate != null)
                    {
                        shortDateTime = testSession.EndDate.Value;
                    }
                    else
                    {
                        shortDateTime = DateTime.MinValue;
                    }
                    if (shortDateTime != DateTime.MinValue)
                    {
                        endDateFormatted = String.Format(ResourceString(NavigationLanguage, "TasWebPlayer.TotalResultDate"), shortDateTime.ToString("d", GetCultureInfo(NavigationLanguage)));
                    }
                    else
                    {
                        endDateFormatted = String.Format(ResourceString(NavigationLanguage, "TasWebPlayer.TotalResult"));
                    }

                    XmlElement testSummaryColumn = ValueColumn(xhtml, 0, ResultStyles.ResultsCSS, "margin-top: 30px; margin-bottom: 0px;", endDateFormatted + ":");
                    testSummaryRow.AppendChild(testSummaryColumn);
                    // The total points and percentage cells appear only when some maximum was
                    // summed. The ratio is rounded to two decimals with banker's rounding before
                    // multiplying by 100. So 7 of 9 gives 0.777..., rounded to 0.78 and shown as
                    // 78 %, and 1 of 8 gives 0.125, rounded to 0.12 and shown as 12 %.
                    if (subTotalMaxPoints > 0)
                    {
                        testSummaryColumn = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, String.Empty, subtotalInt + " " + ResourceString(NavigationLanguage, "TasWebPlayer.ResultOf") + " " + subTotalMaxPoints, String.Empty);
                        testSummaryRow.AppendChild(testSummaryColumn);
                        double totalPercentage = (double)(Math.Round((decimal)subtotalInt / subTotalMaxPoints, 2, MidpointRounding.ToEven) * 100);
                        testSummaryColumn = ValueColumn(xhtml, 0, ResultStyles.TestResultHeaderCSS, String.Empty, totalPercentage + " %", String.Empty);
                        testSummaryRow.AppendChild(testSummaryColumn);
                    }

                    // The summary row goes into the results table, so it only appears when that
                    // table was attached above. The pass line and grade paragraph go straight into
                    // the DIV.
                    testResultTable.AppendChild(testSummaryRow);

                    XmlElement testPassedRow = xhtml.CreateElement("P");
                    testPassedRow.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                    testPassedRow.SetAttribute(ATTR_CLASS, ResultStyles.UserDataCSS);
                    // InnerText escapes the text, so resource strings cannot add markup. The line
                    // reads as the TestWasPassed text, a space, " Passed" or " NotPassed" text
                    // without its dash, and a full stop.
                    testPassedRow.InnerText = ResourceString(NavigationLanguage, "TestResultsRendering.TestWasPassed") + " " + scoringPasslevel.Replace("-", "") + ".";
                    mainDiv.AppendChild(testPassedRow);

                    if (!String.IsNullOrEmpty(gradeString))
                    {
                        mainDiv.AppendChild(xhtml.CreateElement("BR"));

                        XmlElement testGradeRow = xhtml.CreateElement("P");
                        testGradeRow.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                        testGradeRow.SetAttribute(ATTR_CLASS, ResultStyles.UserDataCSS);
                        testGradeRow.InnerText = gradeString;
                        mainDiv.AppendChild(testGradeRow);
                    }
                }

                // wrong appwers area
                if (displayWrongQuestions && CurrentTest != null && CurrentTest.ShowWrongQuestions)
                {
                    // Needs both the caller's flag and the test's ShowWrongQuestions setting. The
                    // list is appended after the summary.
                    RenderWrongQuestions(xhtml, mainDiv);
                }
            }

            // The DIV becomes the document element, so the document has exactly one root, as
            // XmlWriter requires.
            xhtml.AppendChild(mainDiv);

            // Writes with two-space indentation and no XML declaration. Element names keep their
            // upper-case spelling, such as DIV and TABLE.
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.IndentChars = "  ";
            xmlWriterSettings.OmitXmlDeclaration = true;

            StringBuilder output = new StringBuilder();
            // Flush must run before the StringBuilder is read, because XmlWriter buffers output
            // and the string would otherwise be incomplete.
            XmlWriter xmlTextWriter = XmlWriter.Create(output, xmlWriterSettings);
            xhtml.WriteTo(xmlTextWriter);
            xmlTextWriter.Flush();
            w.Write(output.ToString());
        }

        /// <summary>
        /// Replaces all training information with real data
        /// </summary>
        /// <remarks>Place markers in string: "[seminar title]" and "[seminar startDate]" and "[seminar endDate]"
        /// Format of dates is "yyy-mm-dd", to change it: insert ".ToString("XX")" where "XX" is
        /// "d" for short time format, "g" and "G" for timeformat with miliseconds and "D" for full length date</remarks>
        /// <returns>string containing the replaced text</returns>
        public static string RenderTrainingInfo(string msg, Guid trainingId, Guid trainerId, IAppUser user)
        {
            // Each replacement reassigns msg, so when an IndexOutOfRangeException ends the block,
            // the replacements already made are kept and returned. Other exception types pass to
            // the caller. An empty training ID leaves all training placeholders untouched.
            try
            {
                if (trainingId != Guid.Empty)
                {
                    // The training row is read with the user's MandantId. The title is XML-escaped
                    // because callers in this class parse the result as XML.
                    DataRow drTraining = BOTraining.Select(user.MandantId, trainingId);

                    // fill the placeholders for training information
                    msg = msg.Replace("[seminar title]", SecurityElement.Escape(drTraining["title"].ToString()));
                    msg = msg.Replace("[seminar startDate]", Convert.ToDateTime(drTraining["startDate"]).ToString("d").ToString(user.CultureInfo.DateTimeFormat));
                    msg = msg.Replace("[seminar endDate]", Convert.ToDateTime(drTraining["endDate"]).ToString("d", user.CultureInfo.DateTimeFormat));
                }

                // A trainer row supplies escaped first and last names for the two trainer
                // placeholders.
                if (trainerId != Guid.Empty)
                {
                    DataRow drTrainer = BOTrainers.GetTrainerOrUser(trainerId);

                    msg = msg.Replace("[seminar trainerfn]", SecurityElement.Escape(drTrainer["firstName"].ToString()));
                    msg = msg.Replace("[seminar trainerln]", SecurityElement.Escape(drTrainer["lastName"].ToString()));
                }
                else
                {
                    // An empty trainer ID fills both trainer placeholders with "---", so they
                    // never show as raw markers.
                    msg = msg.Replace("[seminar trainerfn]", "---");
                    msg = msg.Replace("[seminar trainerln]", "---");
                }
            }
            catch (IndexOutOfRangeException e)
            {
                log.Debug(string.Format("Failure in RenderTrainingInfo(--, {0}, {1}, {2})", trainingId, trainerId, user.Name), e);
            }
            return msg;
        }

        #endregion
        #endregion

        #region Private Methods


        public static String split_character = "~";

        /// <summary>
        /// try to render the wrong questions into an HTML-table
        /// </summary>
        /// <param name="xhtml">the XMLDocument instance that is used</param>
        /// <param name="mainDiv">the parent node that should be appended</param>
        private void RenderWrongQuestions(XmlDocument xhtml, XmlElement mainDiv)
        {
            // counter counts the wrong questions found. The first one adds the overview heading p1
            // and styles the initial p2.
            int counter = 0;
            XmlElement p1 = xhtml.CreateElement("P");
            XmlElement p2 = xhtml.CreateElement("P");
            // A question counts as wrong when its ID is in its part's incorrect list. Each wrong
            // question gets its own element, because p2 is replaced with a fresh styled P after
            // every question.
            foreach (TestSessionPart part in CurrentTestSession.Parts)
            {
                List<Guid> incorrectQuestions = new List<Guid>();

                incorrectQuestions = part.GetIncorrectQuestionIds();
                foreach (TestSessionQuestion question in part.SessionQuestions)
                {
                    string questionNameLng = "";
                    if (incorrectQuestions.Contains(question.Id))
                    {
                        if (counter == 0)
                        {
                            p1.SetAttribute(ATTR_STYLE, "margin-top: 30px; margin-bottom: 0px");
                            p1.SetAttribute(ATTR_CLASS, ResultStyles.TestNameCSS);
                            p1.InnerText = ResourceString(NavigationLanguage, "TasWebPlayer.WrongAnswersOverview");
                            mainDiv.AppendChild(p1);

                            p2.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                            p2.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);
                        }
                        // The question name is taken in the navigation language.
                        questionNameLng = question.Question.Name.GetText(NavigationLanguage);

                        //wrong questions linking
                        Mandator mandator = null;

                        // The mandator is fetched again for every wrong question, and only with
                        // the database data layer, so other data layers never produce links.
                        if (_dataLayer is DataLayerDb)
                        {
                            mandator = BOMandator.GetMandator(AppUser.MandantId);
                        }

                        // With linking enabled, the question becomes an anchor followed by an
                        // empty styled P. The anchor's href opens WrongAnswersDetails.aspx in a
                        // 500 by 400 popup. Without linking, the name goes into a P as escaped
                        // text.
                        if (mandator != null && mandator.TestsystemTestergebnisLinkFalscheAntworten)
                        {
                            p2 = xhtml.CreateElement("a");
                            p2.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);

                            // Options.RootUrl is placed directly before the page path, so it has
                            // to end with a path separator. The question ID is passed as the
                            // question_id query value.
                            string url = String.Format("javascript:void(window.open('{0}LearnerDesktop/WrongAnswersDetails.aspx?question_id={1}', 'popup', 'height=400,width=500,location=no,scrollbars=no,resizable=yes'));", Options.RootUrl, question.Id);
                            p2.SetAttribute("href", url);
                            p2.InnerText = questionNameLng;
                            mainDiv.AppendChild(p2);

                            p2 = xhtml.CreateElement("P");
                            p2.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                            p2.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);
                            mainDiv.AppendChild(p2);
                        }
                        else
                        {
                            p2.InnerText = questionNameLng;
                            mainDiv.AppendChild(p2);
                        }

                        // The next wrong question writes into this fresh P, so no two questions
                        // share an element.
                        p2 = xhtml.CreateElement("P");
                        p2.SetAttribute(ATTR_STYLE, "margin-top: 5px; margin-bottom: 0px");
                        p2.SetAttribute(ATTR_CLASS, ResultStyles.ContentCSS);

                        counter += 1;
                    }
                }
            }
        }

        #endregion

        #region Change Code

        /// <summary>
        /// Sums GetScoringMax over every part of every session in the list, returning 0 for an
        /// empty list. GetScoring walks the sessions the same way, and GetScoringPercentage
        /// combines the two across several sessions.
        /// </summary>
        public int GetScoringMax(List<TestSession> tsList)
        {
            int scoringMax = 0;
            foreach (TestSession ts in tsList)
            {
                foreach (TestSessionPart p in ts.Parts)
                {
                    scoringMax += p.GetScoringMax();
                }
            }
            return scoringMax;
        }

        /// <summary>
        /// Same walk as GetScoringMax, but summing achieved points, so the two totals line up part
        /// for part.
        /// </summary>
        public int GetScoring(List<TestSession> tsList)
        {
            int scoring = 0;
            foreach (TestSession ts in tsList)
            {
                foreach (TestSessionPart p in ts.Parts)
                {
                    scoring += p.GetScoring();
                }
            }
            return scoring;
        }

        /// <summary>
        /// Returns the ratio rounded to two decimals with banker's rounding, then multiplied by
        /// 100. When the maximum is 0 it returns 0, so no division by zero occurs. For 7 of 9
        /// points it returns 78.00. GetScoringMax runs twice, walking every session each time.
        /// </summary>
        public decimal GetScoringPercentage(List<TestSession> tsList)
        {
            decimal scoringPercentage = 0;
            if (GetScoringMax(tsList) > 0)
            {
                scoringPercentage = Decimal.Divide(GetScoring(tsList), GetScoringMax(tsList));
            }
            return Math.Round(scoringPercentage, 2, MidpointRounding.ToEven) * 100;
        }

        #endregion Change Code

        #region XHTML Helper Methods

        /// <summary>
        /// Create a table
        /// </summary>
        /// <param name="xhtml">xmlDocument that is used</param>
        /// <param name="CSS">CSS style for table</param>
        /// <param name="width">width of table</param>
        /// <param name="height">height of table</param>
        /// <returns>the table element</returns>
        protected static XmlElement CreateTable(XmlDocument xhtml, String CSS, String width, String height)
        {
            // An empty CSS, width or height leaves that attribute out. Border, cellpadding and
            // cellspacing are always 0.
            XmlElement rTable = xhtml.CreateElement("TABLE");
            if (CSS != String.Empty)
                rTable.SetAttribute(ATTR_CLASS, CSS);
            rTable.SetAttribute("border", "0");
            rTable.SetAttribute("cellpadding", "0");
            rTable.SetAttribute("cellspacing", "0");
            if (width != String.Empty)
                rTable.SetAttribute("width", width);
            if (height != String.Empty)
                rTable.SetAttribute("height", height);
            return rTable;
        }

        /// <summary>
        /// Create a row for a table
        /// </summary>
        /// <param name="xhtml">XmlDocument that ist used</param>
        /// <returns>the row element</returns>
        protected static XmlElement ValueRow(XmlDocument xhtml)
        {
            // Every row gets width 100%, including the spacer and rule rows built from it.
            XmlElement rEmptyRow = xhtml.CreateElement("TR");
            rEmptyRow.SetAttribute("width", "100%");
            return rEmptyRow;
        }

        /// <summary>
        /// Create a value column for a table
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="colspan">colspan for this column</param>
        /// <param name="css">css style for this column</param>
        /// <param name="style">style for the column</param>
        /// <param name="value">value for this column</param>
        /// <returns></returns>
        protected static XmlElement ValueColumn(XmlDocument xhtml, int colspan, string css, string style, string value)
        {
            // Forwards with an empty alignment, so no align attribute is written.
            return ValueColumn(xhtml, colspan, css, style, value, String.Empty);
        }

        /// <summary>
        /// Create a value column for a table
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="colspan">colspan for this column</param>
        /// <param name="css">css style for this column</param>
        /// <param name="style">style for the column</param>
        /// <param name="value">value for this column</param>
        /// <param name="align">alignment</param>
        /// <returns>the column element</returns>
        protected static XmlElement ValueColumn(XmlDocument xhtml, int colspan, string css, string style, string value, string align)
        {
            // Forwards with addValueAsXML false, so the value is set as escaped text.
            return ValueColumn(xhtml, colspan, css, style, value, align, false);
        }

        /// <summary>
        /// Create a value column for a table
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="colspan">colspan for this column</param>
        /// <param name="css">css style for this column</param>
        /// <param name="style">style for the column</param>
        /// <param name="value">value for this column</param>
        /// <param name="align">alignment</param>
        /// <param name="addValueAsXML">flag if the values should be added as XML</param>
        /// <returns>the column element</returns>
        protected static XmlElement ValueColumn(XmlDocument xhtml, int colspan, string css, string style, string value, string align, bool addValueAsXML)
        {
            // Attributes are only written for a positive colspan and for non-empty align, css and
            // style. With addValueAsXML, the value is parsed as an XML fragment, and malformed
            // text throws an XmlException. Otherwise InnerText escapes it, so "<b>" shows
            // literally.
            XmlElement rValueColumn = xhtml.CreateElement("TD");
            if (colspan > 0)
                rValueColumn.SetAttribute("colspan", colspan.ToString());
            if (align != String.Empty)
                rValueColumn.SetAttribute("align", align);
            if (css != String.Empty)
                rValueColumn.SetAttribute(ATTR_CLASS, css);
            if (addValueAsXML)
                rValueColumn.InnerXml = value;
            else
                rValueColumn.InnerText = value;
            if (style != String.Empty)
                rValueColumn.SetAttribute(ATTR_STYLE, style);
            return rValueColumn;
        }

        /// <summary>
        /// Create an empty row for a table
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="css">css style for row</param>
        /// <param name="colspan">colspan for this row</param>
        /// <param name="height">height for this row</param>
        /// <returns>the row element</returns>
        protected static XmlElement EmptyRow(XmlDocument xhtml, string css, int colspan, int height)
        {
            // Built on ValueRow, so spacer rows also carry width 100%.
            XmlElement rEmptyRow = ValueRow(xhtml);
            XmlElement rEmptyRowColumn = xhtml.CreateElement("TD");
            rEmptyRow.AppendChild(rEmptyRowColumn);
            if (colspan > 0)
                rEmptyRowColumn.SetAttribute("colspan", colspan.ToString());
            if (css != String.Empty)
                rEmptyRowColumn.SetAttribute(ATTR_CLASS, css);
            // A positive height is set as an inline style and leaves the cell empty. Only a height
            // of 0 or less gets the &nbsp; content.
            if (height > 0)
            {
                rEmptyRowColumn.SetAttribute(ATTR_STYLE, String.Format("height: {0}px;", height));
                return rEmptyRow;
            }
            rEmptyRowColumn.InnerXml = "&nbsp;";
            return rEmptyRow;
        }

        /// <summary>
        /// Create an empty row for a table
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="css">css style for that line</param>
        /// <param name="colspan">colspan for that line</param>
        /// <returns>the row element</returns>
        protected static XmlElement EmptyRow(XmlDocument xhtml, string css, int colspan)
        {
            // A height of 0 always takes the &nbsp; branch of the four-argument overload.
            return EmptyRow(xhtml, css, colspan, 0);
        }

        /// <summary>
        /// Create an empty line for text
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="css">CSS style for the line</param>
        /// <param name="height">required height</param>
        /// <returns>the line element</returns>
        protected static XmlElement EmptyLine(XmlDocument xhtml, string css, int height)
        {
            // Unlike EmptyRow, the DIV always gets &nbsp; content, and a positive height only adds
            // a height style.
            XmlElement rEmptyLine = xhtml.CreateElement("DIV");
            if (css != String.Empty)
                rEmptyLine.SetAttribute(ATTR_CLASS, css);
            if (height > 0)
                rEmptyLine.SetAttribute(ATTR_STYLE, String.Format("height: {0}px;", height));
            rEmptyLine.InnerXml = "&nbsp;";
            return rEmptyLine;
        }

        /// <summary>
        /// Create a row containing a line
        /// </summary>
        /// <param name="xhtml">XmlDocument that is used</param>
        /// <param name="colspan">colspan for this row</param>
        /// <param name="height">height for the line</param>
        /// <returns>the row element</returns>
        private static XmlElement HrRow(XmlDocument xhtml, int colspan, int height)
        {
            XmlElement rHrRow = ValueRow(xhtml);
            // The empty value is set as text before the HR is appended, since setting InnerText
            // afterwards would remove the HR. One height serves as both border width and height;
            // for example, 3 gives "border-width: 3px;height:3px".
            XmlElement rHrRowColumn = ValueColumn(xhtml, colspan, String.Empty, String.Empty, String.Empty);
            XmlElement rHrRowLine = xhtml.CreateElement("HR");
            rHrRowLine.SetAttribute(ATTR_STYLE, String.Format("border-width: {0}px;height:{0}px", height));
            rHrRowColumn.AppendChild(rHrRowLine);
            rHrRow.AppendChild(rHrRowColumn);
            return rHrRow;
        }

        #endregion

        #region Helper Methods

        private string ResourceString(Int32 language_id, String key)
        {
            // With the database data layer and a language of -1 or above, the text comes from the
            // mandator of AppUser's MandantId. In every other case, AppUser supplies the text for
            // the key and the language is ignored.
            if (_dataLayer is DataLayerDb)
            {
                Mandator mandator = BOMandator.GetMandator(AppUser.MandantId);
                if (language_id > -1)
                {
                    return mandator.ResourceString(language_id, key);
                }
            }
            return AppUser.ResourceString(key);
        }

        private CultureInfo GetCultureInfo(int language_id)
        {
            // Language IDs of 0 or above are mapped through LanguagePrefs to a culture name;
            // negative IDs use AppUser's language. A new CultureInfo is created on each call, and
            // an unknown culture name makes the constructor throw a CultureNotFoundException.
            if (language_id > -1)
            {
                return new CultureInfo(LanguagePrefs.GetLanguageStringByLanguageId(language_id));
            }
            return new CultureInfo(LanguagePrefs.GetLanguageStringByLanguageId(AppUser.LanguageId));
        }

        #endregion

       
    }
}
