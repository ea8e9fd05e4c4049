/*
 * Tests the test engine's output. PrintDataTableListRendering lays out HTML pages,
 * FeedbackEvaluation builds Roman numbers and result tables, HtmlRendering writes the offline HTML
 * of choice, cloze, value and open questions, and a manager xlsx list is stored as a database
 * file. Most checks count regex matches or look for exact markup fragments, so a change to the
 * rendered HTML, even to spacing or attribute order, breaks them. The rendering tests need no
 * database. TasExportTests runs in the "Database" collection because the export writes through
 * BOFiles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ClosedXML.Excel;
using Veldabex.BizObjects.CalendarYearlyCertification;
using Veldabex.BizObjects.Tas;
using Veldabex.BizObjects.Tas.Export;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.Core.DTO;
using Veldabex.Core.Enums;
using Veldabex.Core.Interfaces;
using Xunit;

namespace Veldabex.BizObjects.Tests
{
    /// <summary>
    /// The test engine's renderings and searches.
    /// </summary>
    public class TasRenderingTests
    {
        private static DataTable Table(string name, params string[] columns)
        {
            var table = new DataTable(name);
            foreach (string column in columns)
                table.Columns.Add(column);
            return table;
        }

        /// <summary>
        /// The pattern is a regular expression, so a pattern with regex metacharacters would need
        /// escaping.
        /// </summary>
        private static int Count(string html, string pattern) => Regex.Matches(html, pattern).Count;

        /// <summary>
        /// With tables kept together there is one page and one title. The subtitle holds the
        /// two-character sequence \n, which splits it into 2 subtitle cells. With a new page per
        /// table, both the title and the one-line subtitle repeat on 2 pages, which again gives 2
        /// subtitles.
        /// </summary>
        [Theory]
        [InlineData(false, 1, 1, 2)]
        [InlineData(true, 2, 2, 2)]
        public void DataTableListIsPrintedUnderItsTitleOnOneOrOnePageATable(bool tableOnNewPage, int pages, int titles, int subTitles)
        {
            DataTable users = Table("users", "name", "login");
            users.Columns["name"].Caption = "Name";
            users.Columns["login"].Caption = "";
            // The login column has an empty caption, so its header "Login" has to come from the
            // table's ExtendedProperties entry under the column name.
            users.ExtendedProperties["login"] = "Login";
            // The empty login value must render as &nbsp; inside its cell.
            users.Rows.Add("Ada", "");
            DataTable scores = Table("scores", "test", "points", "passed");
            scores.Columns["test"].Caption = "Test";
            scores.Rows.Add("Fire safety", "17", "yes");
            scores.Rows.Add("First aid", "9", "no");
            var list = new PrintDataTableListRendering(null);
            var options = new PrintOptions();
            var html = new StringWriter();

            list.RenderObjectToWriter(new Dictionary<string, DataTable> { { "Users", users }, { "Scores", scores } },
                "Results", tableOnNewPage ? "December" : "December\\n2026", "<b>internal</b>", tableOnNewPage, 1031, options, html, null);

            string text = html.ToString();
            Assert.Equal(pages, Count(text, "<div class=\"Page\">"));
            Assert.Equal(titles, Count(text, "<td align=\"left\" valign=\"top\" class=\"CategoryTitle\" colspan=\"3\"><div>Results</div>"));
            Assert.Equal(subTitles, Count(text, "class=\"CategorySubTitle\""));
            Assert.Contains("class=\"CategoryTextBold\" colspan=\"2\"><div>Users</div>", text);
            Assert.Contains("<div>Login</div>", text);
            Assert.Contains("<div>&nbsp;</div>", text);
            Assert.Contains("<div>First aid</div></td><td align=\"left\" valign=\"top\" class=\"CategoryText\"><div>9</div>", text);
            Assert.Contains("<div class=\"PageHtmlFooter\"><b>internal</b></div>", text);
            // After rendering, the room left on the last page must be at least 0 and less than a
            // full page's content height.
            Assert.InRange(list.AvailableHeight, 0, options.PageContentHeight - 1);
        }

        [Theory]
        [InlineData(0, "N")]
        [InlineData(4, "IV")]
        [InlineData(1994, "MCMXCIV")]
        [InlineData(3999, "MMMCMXCIX")]
        public void FeedbackTopicsAreNumberedInRomanNumerals(int number, string roman)
        {
            // 0 gives "N", and 1994 is M+CM+XC+IV. Only 0 to 3999 are valid: -1 and 4000 throw
            // ArgumentException.
            Assert.Equal(roman, FeedbackEvaluation.NumberToRoman(number));
            Assert.Throws<ArgumentException>(() => FeedbackEvaluation.NumberToRoman(-1));
            Assert.Throws<ArgumentException>(() => FeedbackEvaluation.NumberToRoman(4000));
        }

        private static MultilingualText Text(string text, int languageId)
        {
            var result = new MultilingualText();
            result.AddText(text, languageId);
            return result;
        }

        [Theory]
        [InlineData(true, "2", "0")]
        [InlineData(false, "X", "")]
        public void FeedbackQuestionResultCountsEachChoiceOverTheParticipants(bool displayCount, string rightCell, string wrongCell)
        {
            // ChoiceQuestion hands back its right and wrong choice parts, which get the texts
            // "Yes" and "No" here, and the question part gets a text in the user's language.
            AppUser user = TestData.User(TestData.Mandator());
            Question reference = TestEngineTests.ChoiceQuestion(out AnswerPartChoice right, out AnswerPartChoice wrong);
            var part = (QuestionPart)reference.QuestionElements[0];
            part.LayoutableElements.Insert(0, Text("<p>Is the exit free?</p>", user.LanguageId));
            right.LayoutableElements.Add(Text("Yes", user.LanguageId));
            wrong.LayoutableElements.Add(Text("No", user.LanguageId));
            var participants = new List<Question>();
            for (int i = 0; i < 2; i++)
            {
                // Each participant is a clone, so adding the chosen answer does not change the
                // reference question or the other participant.
                var copy = (Question)reference.Clone();
                ((QuestionPart)copy.QuestionElements[0]).Answers.Add(AnswerChoice.New(right.Id));
                participants.Add(copy);
            }

            // Both participants chose the right answer. With counts shown the cells read "2" and
            // "0". Without them the chosen column shows "X", and the other stays empty.
            var table = (System.Web.UI.WebControls.Table)new FeedbackEvaluation(user).RenderQuestionResult(reference, participants, displayCount, false, displayQuestionName: false);

            string[] CellTexts(int row) => table.Rows[row].Cells.Cast<System.Web.UI.WebControls.TableCell>()
                .Select(c => string.Concat(c.Controls.OfType<System.Web.UI.WebControls.Label>().Select(l => l.Text))).ToArray();
            // Row 0 is the header, an empty corner cell and then the choice texts in order. Row 1
            // starts with the question text, its <p> markup removed.
            Assert.Equal(new[] { "", "Yes", "No" }, CellTexts(0));
            Assert.Equal(new[] { "Is the exit free?", rightCell, wrongCell }, CellTexts(1));
            Assert.Equal("question", table.Attributes["type"]);
        }

        [Fact]
        public void FeedbackQuestionWithoutAnyTextIsStillRendered()
        {
            Question reference = TestEngineTests.ChoiceQuestion(out _, out _);

            var table = (System.Web.UI.WebControls.Table)new FeedbackEvaluation(TestData.User(TestData.Mandator()))
                .RenderQuestionResult(reference, new List<Question> { (Question)reference.Clone() }, true, false, displayQuestionName: false);

            // With no texts at all, the header row still has the corner cell and one cell per
            // choice, 3 cells in all.
            Assert.Equal(3, table.Rows[0].Cells.Count);
        }
    }

    /// <summary>
    /// Questions rendered to HTML for the offline player.
    /// </summary>
    public class TasHtmlRenderingTests
    {
        private static MultilingualText Text(string text)
        {
            var result = new MultilingualText();
            result.AddText(text, 1031);
            return result;
        }

        /// <summary>
        /// A choice part holds the selectable element followed by its text, the order the renderer
        /// reads.
        /// </summary>
        private static AnswerPartChoice Choice(string text)
        {
            AnswerPartChoice part = AnswerPartChoice.New();
            part.LayoutableElements.Add(AnswerElementChoice.New());
            part.LayoutableElements.Add(Text(text));
            return part;
        }

        /// <summary>A choice part under a text, whose first choice is right and second wrong.</summary>
        private static QuestionPartChoice ChoicePart(string text, AnswerPartChoice right, AnswerPartChoice wrong, AnswerPartChoice chosen)
        {
            QuestionPartChoice part = QuestionPartChoice.New();
            part.LayoutableElements.Add(Text(text));
            part.LayoutableElements.Add(right);
            part.LayoutableElements.Add(wrong);
            // Only the first choice is specified as right. The chosen part decides which answer
            // the learner gave, and Evaluate later judges it.
            part.AnswerSpecifications.Add(AnswerChoiceSpecification.New(AnswerChoice.New(right.Id), true));
            part.AnswerSpecifications.Add(AnswerChoiceSpecification.New(AnswerChoice.New(wrong.Id), false));
            part.Answers.Add(AnswerChoice.New(chosen.Id));
            return part;
        }

        [Theory]
        [InlineData(false, "value=\"1\"", "Wrong answer")]
        [InlineData(true, "value=\"0\"", "Correct answer")]
        public void ChoiceQuestionIsRenderedOfflineWithTheLearnersChoiceAndFeedback(bool chooseRight, string wrongChoiceValue, string feedback)
        {
            AppUser user = TestData.User(TestData.Mandator(resources: new Dictionary<string, string>
            {
                { "HtmlRendering.CorrectAnswer", "Correct answer" },
                { "HtmlRendering.InCorrectAnswer", "Wrong answer" }
            }));
            Question q = Question.New(Question.QuestionType.SingleChoice);
            var image = new MultilingualBinary();
            // The image entry exists only for the language used here. The offline output must
            // point at the binary's Id and use its file name as alt text.
            image.Binaries[1031] = new Binary { FileName = "exit.png", MimeType = "image/png" };
            q.LayoutableElements.Add(image);
            AnswerPartChoice right = Choice("Yes"), wrong = Choice("No");
            QuestionPartChoice part = ChoicePart("<p>Is the exit free?</p>", right, wrong, chooseRight ? right : wrong);
            q.AddElement(part);
            // Evaluate must run before rendering, so that the feedback shows the judged result.
            q.Evaluate();
            var prefs = new LanguagePrefs();
            prefs.AddPreferredLanguage(1031);
            var html = new StringWriter();

            HtmlRendering.RenderToWriter(q, prefs, new RenderOptions { OfflineMode = true, Feedback = true }, html, "q1", user);

            string text = html.ToString();
            Assert.Contains("<img src=\"" + image.Id + "\" style=\"padding: 0px; margin: 0px\" alt=\"exit.png\" />", text);
            Assert.Contains("class=\"TasQuestionPartQuestionText\">Is the exit free?</div>", text);
            // Each choice writes a hidden input whose value is 1 when the learner picked it. The
            // wrong choice therefore reads "1" when it was chosen and "0" when the right one was.
            Assert.Contains("<input type=\"hidden\" id=\"q1_" + wrong.Id + "_choice\" name=\"q1_" + wrong.Id + "\" " + wrongChoiceValue + " />", text);
            // The part's own input carries the chosen choice's id with the "q1_" prefix.
            Assert.Contains("name=\"q1_" + part.Id + "\" value=\"q1_" + (chooseRight ? right.Id : wrong.Id) + "\" />", text);
            Assert.Contains("<span class=\"TitleSpan\">" + feedback + "</span>", text);
            // The choices keep the order they were added in: Yes before No.
            Assert.True(text.IndexOf(">Yes<") < text.IndexOf(">No<"));
            Assert.Contains("class=\"TasRadioButtonAnswerElementChoice TitleSpanParent\"", text);
        }

        /// <summary>A user whose first resource lookup lets another request render in between.</summary>
        private class InterruptedUser : IAppUser
        {
            /// <summary>
            /// All members forward to the wrapped user, except that the first resource lookup also
            /// runs the interruption.
            /// </summary>
            private readonly AppUser user;
            private Action interruption;
            public InterruptedUser(AppUser user, Action interruption) { this.user = user; this.interruption = interruption; }
            public int UserId => user.UserId;
            public Guid MandantId => user.MandantId;
            public int LanguageId => user.LanguageId;
            public string UserName => user.UserName;
            public string LogonName => user.LogonName;
            public string Name => user.Name;
            public CultureInfo CultureInfo => user.CultureInfo;
            public IReadOnlyCollection<Guid> OrganisationUnits => user.OrganisationUnits;
            public bool HasFunction(Function function) => user.HasFunction(function);
            public string ResourceString(string key)
            {
                // The action is taken and cleared before it runs, so the thread is started at most
                // once. A second Start on the same Thread would throw.
                Action run = interruption;
                interruption = null;
                run?.Invoke();
                return user.ResourceString(key);
            }
        }

        [Fact]
        public void QuestionRenderedWhileAnotherRequestRendersKeepsItsOwnIdAndUser()
        {
            AppUser learner = TestData.User(TestData.Mandator(resources: new Dictionary<string, string> { { "HtmlRendering.Solution", "Solution" } }));
            AppUser other = TestData.User(TestData.Mandator(resources: new Dictionary<string, string> { { "HtmlRendering.Solution", "Other" } }));
            Question q = Question.New(Question.QuestionType.SingleChoice), otherQ = Question.New(Question.QuestionType.SingleChoice);
            AnswerPartChoice right = Choice("Yes");
            q.AddElement(ChoicePart("Is the exit free?", right, Choice("No"), right));
            q.Evaluate();
            q.Solution = AnswerPartChoice.New();
            q.Solution.LayoutableElements.Add(Text("Use the stairs"));
            // Both questions share one Solution, so the other request also renders a solution and
            // looks up the same resource key with its own user.
            otherQ.Solution = q.Solution;
            var prefs = new LanguagePrefs();
            prefs.AddPreferredLanguage(1031);
            var options = new RenderOptions { OfflineMode = true, Feedback = true, ShowSolution = true };
            var otherRequest = new Thread(() => HtmlRendering.RenderToWriter(otherQ, prefs, options, new StringWriter(), "q2", other));
            // The other render runs on its own thread and is joined, so it starts and ends
            // completely inside the first render's first resource lookup.
            var user = new InterruptedUser(learner, () => { otherRequest.Start(); otherRequest.Join(); });
            var html = new StringWriter();

            HtmlRendering.RenderToWriter(q, prefs, options, html, "q1", user);

            string text = html.ToString();
            // The first output must still use its own prefix q1 and the question's id, not the
            // other request's q2, and its own user's "Solution" text instead of "Other".
            Assert.Contains("document.getElementById('q1_" + q.Id + "')", text);
            Assert.Contains("<b>Solution:</b>", text);
        }

        [Fact]
        public void ClozePulldownWithAWrongChoiceShowsTheRightChoicesText()
        {
            AppUser user = TestData.User(TestData.Mandator(resources: new Dictionary<string, string> { { "HtmlRendering.CorrectAnswerIs", "The correct answer is" } }));
            Question q = Question.New(Question.QuestionType.ClozePulldown);
            AnswerPartChoice wrong = Choice("Lift");
            // The learner picked "Lift", so the feedback names the right choice, whose & is
            // encoded as &amp;.
            q.AddElement(ChoicePart("Leave by the", Choice("Stairs & exit"), wrong, wrong));
            q.Evaluate();
            var prefs = new LanguagePrefs();
            prefs.AddPreferredLanguage(1031);
            var html = new StringWriter();

            HtmlRendering.RenderToWriter(q, prefs, new RenderOptions { OfflineMode = true, Feedback = true }, html, "q1", user);

            Assert.Contains("The correct answer is: Stairs &amp; exit</span>", html.ToString());
        }

        [Theory]
        [InlineData(" fire exit ", "TasAnswerElementValueTextAreaCorrect", "Fire Exit")]
        [InlineData("door", "TasAnswerElementValueTextAreaInCorrect", "Fire Exit")]
        [InlineData("door", "TasAnswerElementValueTextAreaInCorrect", "Fire <exit> & stairs")]
        public void ValueQuestionIsRenderedOfflineWithTheLearnersTextJudged(string given, string cssClass, string correct)
        {
            AppUser user = TestData.User(TestData.Mandator());
            Question q = Question.New(Question.QuestionType.Value);
            AnswerElementValue input = AnswerElementValue.New();
            QuestionPartValue part = QuestionPartValue.New(input);
            part.AnswerSpecifications.Add(AnswerValueSpecification.New(AnswerValueText.New(correct, 1031)));
            part.Answers.Add(AnswerValueText.New(given, 1033));
            q.AddElement(part);
            q.Evaluate();
            var prefs = new LanguagePrefs();
            prefs.AddPreferredLanguage(1031);
            var html = new StringWriter();

            HtmlRendering.RenderToWriter(q, prefs, new RenderOptions { OfflineMode = true, Feedback = true }, html, "q1", user);

            string text = html.ToString();
            // The learner's text goes into an element whose id is the prefix, the part id and
            // "_answer".
            Assert.Contains("q1_" + part.Id + "_answer", text);
            Assert.Contains(cssClass, text);
            Assert.Contains(given, text);
        }

        [Theory]
        [InlineData("Close the door and leave by the fire exit", "TasAnswerElementOpenCorrect", "Correct answer")]
        [InlineData("Leave by the fire exit", "TasAnswerElementOpenInCorrect", "The correct answer is: Close doors &amp; use the exit's stairs")]
        [InlineData("Close the window and run to the car park", "TasAnswerElementOpenInCorrect", "The correct answer is: Close doors &amp; use the exit's stairs")]
        public void OpenQuestionIsRenderedOfflineWithTheLearnersTextJudgedByWordCountAndKeyWords(string given, string cssClass, string feedback)
        {
            AppUser user = TestData.User(TestData.Mandator(resources: new Dictionary<string, string>
            {
                { "HtmlRendering.CorrectAnswer", "Correct answer" },
                { "HtmlRendering.CorrectAnswerIs", "The correct answer is" }
            }));
            Question q = Question.New(Question.QuestionType.Open);
            QuestionPartOpen part = QuestionPartOpen.New(AnswerElementOpen.New());
            // The keywords are given as one semicolon-separated string, and "EXIT" must still
            // match "exit" in the answer.
            part.AnswerSpecifications.Add(AnswerOpenSpecification.New(AnswerValueText.New("Close doors & use the exit's stairs", 1031),
                PlainMultilingualText.New("door; EXIT", 1031), 5));
            part.Answers.Add(AnswerValueText.New(given, 1031));
            q.AddElement(part);
            q.Evaluate();
            var prefs = new LanguagePrefs();
            prefs.AddPreferredLanguage(1031);
            var html = new StringWriter();

            HtmlRendering.RenderToWriter(q, prefs, new RenderOptions { OfflineMode = true, Feedback = true }, html, "q1", user);

            string text = html.ToString();
            Assert.Contains("id=\"q1_" + part.Id + "_answer\" class=\"" + cssClass + " TitleSpanParent\"", text);
            Assert.Contains(">" + given + "</textArea>", text);
            Assert.Contains("<span class=\"TitleSpan\">" + feedback + "</span>", text);
            Assert.Contains("use the exit\\u0027s stairs&lt;/p&gt;');", text);
        }
    }

    /// <summary>
    /// The test engine's exports that keep their files in the database.
    /// </summary>
    [Collection("Database")]
    public class TasExportTests
    {
        [Fact]
        public void ManagerUsersListIsWrittenAsXlsxOnceForTheSameUsers()
        {
            Mandator mandator = DatabaseTests.NewMandator();
            int scriptUser = DatabaseTests.NewUser(mandator, "script");
            // The mandator gets an auto-script user, as in the sync test, before the listed users
            // are added.
            DatabaseTests.Sql("UPDATE tblUsers SET isAutoScriptUser = 1 WHERE user_id = @scriptUser", new { scriptUser });
            int first = DatabaseTests.NewUser(mandator, "zeta");
            int second = DatabaseTests.NewUser(mandator, "alpha");
            Guid itemId = Guid.NewGuid();
            // Of the four notifications, one is for another item and must be left out. Another
            // repeats the first user's row, and the list still shows that user only once.
            var notifications = new List<CalendarYearlyCertificationNotification>
            {
                Notification(itemId, first, "Zeta", ProgressState.Passed),
                Notification(Guid.NewGuid(), second, "Alpha", ProgressState.Failed),
                Notification(itemId, second, "Alpha", ProgressState.InProgress),
                Notification(itemId, first, "Zeta", ProgressState.Passed)
            };
            var parameters = new ManagerUsersExcelListParameters
            {
                userIds = new List<int> { first, second },
                notifications = notifications,
                mandator = mandator,
                itemId = itemId,
                fileIds = new Dictionary<List<int>, Guid>()
            };
            var generator = new ManagerUsersRecertificationNotificationGenerator(parameters);

            Guid fileId = generator.GenerateUsersExcelFile();

            byte[] data = (byte[])BOFiles.SelectFile(fileId)["data"];
            using (var workbook = new XLWorkbook(new MemoryStream(data)))
            {
                IXLWorksheet sheet = workbook.Worksheet(1);
                Assert.Equal("Fire safety", sheet.Cell(1, 2).GetString());
                // Row 1 holds the item title, row 2 today's date, and row 3 stays empty before the
                // user rows.
                Assert.Equal(DateTime.Today, sheet.Cell(2, 2).GetDateTime());
                Assert.True(sheet.Cell(3, 1).IsEmpty());
                // Rows 5 and 6 follow the order of userIds, zeta then alpha, not the alphabet, and
                // row 7 is empty after the two users.
                Assert.Equal(new[] { "Zeta", "Alpha" }, new[] { sheet.Cell(5, 1).GetString(), sheet.Cell(6, 1).GetString() });
                Assert.Equal("login" + second, sheet.Cell(6, 3).GetString());
                // The status cell ends with "." and the state's name, here alpha's InProgress for
                // this item rather than Failed for the other item.
                Assert.EndsWith("." + ProgressState.InProgress, sheet.Cell(6, 4).GetString());
                // The due date in column 5 is 31 December of the current year, written as
                // day.month.year.
                Assert.Equal("31.12." + DateTime.Now.Year, sheet.Cell(5, 5).GetString());
                Assert.True(sheet.Cell(7, 1).IsEmpty());
            }
            // A second call for the same user list returns the stored file id instead of writing a
            // new file.
            Assert.Equal(fileId, generator.GenerateUsersExcelFile());
            parameters.userIds = new List<int> { second, first };
            // Assigning a new list of the same ids in reverse order makes a new file.
            Assert.NotEqual(fileId, generator.GenerateUsersExcelFile());
        }

        private static CalendarYearlyCertificationNotification Notification(Guid itemId, int userId, string lastName, ProgressState state)
        {
            return new CalendarYearlyCertificationNotification
            {
                ItemId = itemId,
                ItemTitle = "Fire safety",
                User = new UserBasicDetails { UserId = userId, LastName = lastName, FirstName = "Ada", Logon = "login" + userId },
                ProgressStatus = state
            };
        }
    }
}
