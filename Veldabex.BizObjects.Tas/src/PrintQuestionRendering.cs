/*
 * Builds the printable detail sheet for one question. The sheet starts with a settings table
 * covering the category path, number, difficulty, exclusions, flags, answer statistics, solution,
 * comment, test usage and author, and the question body with its answer parts follows.
 * RenderQuestion fills one page through the RenderSetting overloads and then calls
 * RenderSubQuestion. RenderSubQuestion walks nested questions recursively and hands each answer
 * part to the matching Render helper. RenderObjectToWriter runs this for a single id, writes the
 * pages and appends an HTML preview; a tree rendering instead calls RenderQuestion directly and
 * merges the pages into its own output. LanguageId and Options must be set before rendering,
 * because the text lookups and date formats read them.
 */
using System;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using System.IO;
using WELRODOR.Utils;
using System.Data;
using Veldabex.BizObjects.Tas.Categories;
using System.Xml;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// Page-based renderer for a single question, usable standalone over a data layer or as a child
    /// of a tree rendering that collects several items into one document.
    /// </summary>
    public class PrintQuestionRendering : PrintRendering
    {
        #region Construktoren

        /// <summary>
        /// Standalone use: the question is read through the given data layer when
        /// RenderObjectToWriter is called.
        /// </summary>
        public PrintQuestionRendering(DataLayer dataLayer)
            : base(dataLayer)
        {
        }

        /// <summary>
        /// Child use: the tree rendering sets AppUser and Options on this instance, calls
        /// RenderQuestion and then renders the resulting pages into its own Root.
        /// </summary>
        public PrintQuestionRendering(PrintQuestionTreeRendering parent)
            : base(parent)
        {
        }

        #endregion

        #region Rendering-Funktionen

        /// <summary>
        /// Renders the question whose GUID string is id, writes the print pages to w, then appends
        /// a localized preview heading and an HTML rendering of the same question in the requested
        /// language. A string that is not a valid GUID makes the Guid constructor throw before
        /// anything is written.
        /// </summary>
        public override void RenderObjectToWriter(string id, int languageId, PrintOptions options,
            TextWriter w, LongTermOperationFeedbackDelegate feedback)
        {
            // Stored first because RenderQuestion and every helper it calls read LanguageId and
            // Options for texts and date formats.
            LanguageId = languageId;
            Options = options;
            Question q = _dataLayer.GetQuestion(new Guid(id), new SerializeOptions());
            // When no question matches the id, the base class is given the id to render instead.
            if (q != null)
                RenderQuestion(q);
            else
                base.RenderObjectToWriter(id, languageId, options, w, feedback);
            // Pages built by RenderQuestion are turned into the XML tree under Root, which
            // RenderToWriter then writes out, so this order must be kept.
            RenderToXML(Root);
            RenderToWriter(w);


            // Vorschau  
            XmlDocument doc = new XmlDocument();
            // The preview heading is built as an XML element, so its class attribute and its
            // localized text are written as escaped markup into the same writer after the print
            // pages.
            XmlNode node = doc.CreateElement("div");
            XmlAttribute attrClass = doc.CreateAttribute(ATTR_CLASS);
            attrClass.Value = "QuestionPreview";
            node.Attributes.Append(attrClass);
            node.InnerText = AppUser.ResourceString("AdminTool.General.Preview");
            XmlWriter xmlWriter = new XmlTextWriter(w);
            node.WriteTo(xmlWriter);

            // The HTML preview uses only the requested language as its preference list, together
            // with default render options.
            LanguagePrefs _preferredLanguages = new LanguagePrefs();
            _preferredLanguages.AddPreferredLanguage(languageId);

            RenderOptions _renderOptions = new RenderOptions();

            HtmlRendering.RenderToWriter(q, _preferredLanguages, _renderOptions, w, "", AppUser);
        }


        /// <summary>
        /// Fills one new page with the question's metadata table and then its content. Category
        /// ancestors, the flat category set, answer statistics, test usage and author names are
        /// each fetched through the data layer during this call.
        /// </summary>
        public void RenderQuestion(Question q)
        {
            QuestionCategorySeminar seminar = null;
            QuestionCategoryTopic topic = null;


            // Fragenkategorie
            QuestionCategoryLearningTarget learningTarget = _dataLayer.GetQuestionParentCategory(q.Id)
                as QuestionCategoryLearningTarget;

            // The direct parent is expected to be a learning target, and the nearest topic
            // ancestor is searched starting from that target's parent. If the parent is any other
            // kind of category, topic and seminar both stay null and their header and row are left
            // out.
            if (learningTarget != null)
            {
                QuestionCategory category = _dataLayer.GetSingleQuestionCategory(learningTarget.ParentId);
                // Climbs ParentId links until a topic is found or the lookup returns null above
                // the root.
                while (category != null && !(category is QuestionCategoryTopic))
                    category = _dataLayer.GetSingleQuestionCategory(category.ParentId);
                topic = category as QuestionCategoryTopic;
            }

            // Fragenthema
            if (topic != null)
            {
                // The same climb, starting from the topic's parent, looks for the nearest seminar
                // ancestor.
                QuestionCategory category = _dataLayer.GetSingleQuestionCategory(topic.ParentId);
                while (category != null && !(category is QuestionCategorySeminar))
                    category = _dataLayer.GetSingleQuestionCategory(category.ParentId);
                seminar = category as QuestionCategorySeminar;
            }

            // Flache Fragenkategorie
            QuestionCategory flatQuestionCategory = _dataLayer.GetSpecialQuestionCategory(AppUser.MandantId,
                QuestionCategory.QuestionCategorySpecialPurpose.FlatQuestionCategory,
                AppUser.UserId);
            // Comma-separated names of the flat category's direct children that contain this
            // question, for example "Math, Physics". If no child matches, it stays empty and the
            // categories cell later shows the "None" resource text.
            string strFlatQuestionCategorys = "";

            if (flatQuestionCategory != null)
                foreach (QuestionCategory child in flatQuestionCategory.Children)
                    if (child.ContainsQuestionId(q.Id, false) != null)
                        strFlatQuestionCategorys += (strFlatQuestionCategorys != "" ? ", " : "")
                                                    + child.Name.GetText(LanguageId, HtmlStringTools.EStripType.StripHtml, true);

            // Seitenvorbereitung
            DocumentPage page = AddPage();
            // The topic name becomes the page header, followed by a line break; without a topic
            // the header is left unset.
            if (topic != null)
            {
                page.Header = "<H2 class='QuestionTitle'>"
                         + (topic.Name != null ? topic.Name.GetText(LanguageId, true) : "")
                         + "</H2>";
                page.Header += "<br/>";
            }
            // One column holds the whole sheet: the metadata table sits in its first paragraph and
            // RenderSubQuestion appends the question body below it.
            PageColumn col = page.AddColumn(4);
            ParagraphTable table = col.AddParagraph("", null).AddTable(null, "0", "1px", "3px");

            // Seminar
            if (seminar != null)
                RenderSetting(table, "lblSeminar",
                    seminar.Name != null ? seminar.Name.GetText(LanguageId, true) : "", "", "", "3",
                    "QuestionSetting", "QuestionValueBold");

            // Lernziel
            if (learningTarget != null)
                RenderSetting(table, "capLearningTargetName",
                    learningTarget.Name != null ? learningTarget.Name.GetText(LanguageId, true) : "", "", "", "3",
                    "QuestionSetting", "QuestionValueBold");

            // Name
            RenderSetting(table, "PrintQuestionRendering.QuestionName",
                q.Name != null ? q.Name.GetText(LanguageId, true) : "", "", "", "3",
                "QuestionSetting", "QuestionValueBold");

            // Fragennummer
            RenderSetting(table, "PrintQuestionRendering.QuestionNumber", q.NumberSuffix.ToString(), "", "", "3",
                "QuestionSetting", "QuestionValueBold");

            // Leerer Eintrag, um einen Zeilenumbruch zu erzeugen 
            RenderSetting(table, "", "", "");

            // Schwierigkeitsgrad, Rankingskoeffizient
            string difficulty = "";

            // A difficulty outside the three listed values leaves the text empty, so its cell
            // falls back to a non-breaking space.
            switch (q.Difficulty)
            {
                case Question.QuestionDifficulty.Easy:
                    difficulty = AppUser.ResourceString("AdminQuestionGeneralSettings.DifficultyEasy");
                    break;
                case Question.QuestionDifficulty.Middle:
                    difficulty = AppUser.ResourceString("AdminQuestionGeneralSettings.DifficultyMedium");
                    break;
                case Question.QuestionDifficulty.Hard:
                    difficulty = AppUser.ResourceString("AdminQuestionGeneralSettings.DifficultyHard");
                    break;
                default:
                    break;
            }

            // Two label/value pairs share this row: difficulty on the left and the rating
            // coefficient on the right.
            RenderSetting(table, "PrintQuestionRendering.Difficulty", difficulty,
                "",
                "PrintQuestionRendering.Ranking", q.RatingCoefficient.ToString(), "");

            // Ausgeschlossene Fragen
            string excludedQuestions = q.ExcludingQuestions == null
                                       || q.ExcludingQuestions.Count == 0
                ? AppUser.ResourceString("PrintQuestionRendering.NoExcludedQuestions")
                : String.Empty;

            // The text starts as the "no excluded questions" resource only when the list is null
            // or empty. Otherwise the number suffixes of the excluded questions are joined with
            // commas, for example "12, 15". Ids whose question no longer loads are skipped; if all
            // of them are skipped, the cell falls back to a non-breaking space.
            if (q.ExcludingQuestions != null)
                foreach (Guid questionId in q.ExcludingQuestions)
                {
                    // Only NumberSuffix is read from the excluded question, so it is fetched with
                    // NoContent options.
                    Question excludedQuestion = _dataLayer.GetQuestion(questionId, SerializeOptions.NoContent);
                    if (excludedQuestion != null)
                    {
                        if (excludedQuestions != String.Empty)
                            excludedQuestions += ", ";
                        excludedQuestions += excludedQuestion.NumberSuffix.ToString();
                    }
                }

            // The categories cell shows the "None" resource text when no flat category contains
            // the question.
            RenderSetting(table, "AdminQuestionsSearch.Catgegories",
                strFlatQuestionCategorys,
                "AdminTestQuestionPreview.None",
                "PrintQuestionRendering.ExcludedQuestions", excludedQuestions, "");

            // Umfragefrage, Druckschutz
            RenderSetting(table, "AdminQuestionSpecificSingleChoice.IsPoll",
                q.PollOnly ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein"), "",
                "PrintQuestionRendering.LockedForPrinting",
                q.LockedForPrinting ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein"), "");

            // Frage gesperrt
            RenderSetting(table, "AdminQuestionInfo.Locked",
                q.Locked ? AppUser.ResourceString("txtJa") : AppUser.ResourceString("txtNein"), "");

            // Geschätzte Lösungshäufigkeit
            int correctAnswerCount, wrongAnswerCount;
            // Negative counts from the statistics lookup are clamped to zero before display.
            _dataLayer.GetQuestionStatistics(q.Id, out correctAnswerCount, out wrongAnswerCount);
            if (correctAnswerCount < 0)
                correctAnswerCount = 0;
            if (wrongAnswerCount < 0)
                wrongAnswerCount = 0;
            RenderSetting(table, "PrintQuestionRendering.QuestionAnsweredRight",
                correctAnswerCount.ToString(), "0",
                "PrintQuestionRendering.QuestionAnsweredWrong",
                wrongAnswerCount.ToString(), "0");

            // The answer-distribution row is added only for single and multiple choice questions.
            if (q.Type == Question.QuestionType.SingleChoice || q.Type == Question.QuestionType.MultipleChoice)
            {
                // Requires the data layer to be a DataLayerDb; any other implementation makes this
                // cast throw.
                DataTable dt = ((DataLayerDb)_dataLayer).GetStatsQuestion(q.Id, null, null);
                string strPercCount = string.Empty;
                int nAnswerPartCount = 0;
                // The number of letters shown is the answer-specification count of the first
                // QuestionPart among the elements; if there is no such part it stays 0 and nothing
                // is listed.
                foreach (QuestionElement qe in q.QuestionElements)
                {
                    if (qe is QuestionPart)
                    {
                        nAnswerPartCount = ((QuestionPart)qe).AnswerSpecifications.Count;
                        break;
                    }
                }

                if (dt.Rows.Count > 0)
                {
                    DataRow dr = dt.Rows[0];
                    // answered_Count is the denominator. If there is no statistics row or the
                    // total is zero, the distribution text stays empty and the cell shows a
                    // non-breaking space.
                    int nTotal = (CommonHelper.GetInt(dr["answered_Count"], 0));
                    if (nTotal > 0)
                    {
                        // Letters A through H map to the columns answerA_Count through
                        // answerH_Count. The loop stops after nAnswerPartCount letters, so at most
                        // eight are shown.
                        for (char c = 'A'; c < 'I'; c++)
                        {
                            if (nAnswerPartCount == 0)
                                break;
                            int nValue = (CommonHelper.GetInt(dr["answer" + c + "_Count"], 0));
                            // Integer percentage of the absolute count, truncated: 7 of 20 gives
                            // 100*7/20 = 35, shown as "A = 35%", and 1 of 3 shows 33%. The entries
                            // are separated by non-breaking spaces.
                            strPercCount += string.Format(c + " = {0}%&nbsp;&nbsp;&nbsp;", 100 * Math.Abs(nValue) / nTotal);
                            nAnswerPartCount--;
                        }
                    }
                }
                RenderSetting(table, "PrintQuestionRendering.Distraktorenstatistik", strPercCount, "", "",
                    "3");
            }

            // Lösung
            string solution = string.Empty;
            // Texts of all solution layoutable elements are joined in the current language; a
            // missing or empty solution leaves the cell blank.
            if (q.Solution != null && q.Solution.LayoutableElements.Count > 0)
                solution = MultilingualText.GetAllTexts(q.Solution.LayoutableElements, LanguageId);
            RenderSetting(table, "PrintQuestionRendering.Solution", solution, "", "",
                "3");

            // Kommentar
            RenderSetting(table, "PrintQuestionRendering.Description",
                q.Description != null ? q.Description.GetText(LanguageId, true) : "", "", "",
                "3");

            LanguagePrefs _preferredLanguages = new LanguagePrefs();
            _preferredLanguages.AddPreferredLanguage(LanguageId);

            // Usage in tests, from the same DataLayerDb cast. With exactly one row, its title is
            // shown with " (z)" when assignmentType is null or 1, and with " (d)" for any other
            // integer; a value that does not parse adds no suffix. With zero or several rows, only
            // the row count is printed, for example "0" or "3".
            DataTable tbl = ((DataLayerDb)_dataLayer).GetTestTableByQuestion(q.Id);
            string occurence = string.Empty;
            if (tbl.Rows.Count == 1)
                foreach (DataRow dr in tbl.Rows)
                {
                    int val = 0;
                    string title = dr["title"].ToString();
                    if (!string.IsNullOrEmpty(title))
                    {
                        if (occurence != string.Empty)
                            occurence += ", ";
                        occurence += title;
                        if (dr["assignmentType"] == DBNull.Value)
                            occurence += " (z)";
                        else if (int.TryParse(dr["assignmentType"].ToString(), out val))
                            occurence += val == 1 ? " (z)" : " (d)";
                    }
                }
            else
                occurence = tbl.Rows.Count.ToString();

            // Beinhaltet
            RenderSetting(table, "PrintQuestionRendering.Occurence", occurence, "", "", "3");

            // Leerer Eintrag, um einen Zeilenumbruch zu erzeugen 
            RenderSetting(table, "", "", "");

            // Shows the last modifier, or the creator when no modifier id is set.
            // GetAuthorNameById returns an empty string for a null id or an unknown user, and the
            // cell then shows the anonymized-user resource text.
            RenderSetting(table, "AdminQuestionInfo.ModificationAuthor",
                (!q.ModifiedByUserId.HasValue)
                    ? GetAuthorNameById(q.CreatedByUserId)
                    : GetAuthorNameById(q.ModifiedByUserId), "AdminTool.DefaultValues.DeletedUserSettings.AnonimiziedUserName",
                "AdminQuestionInfo.ModificationDate",
                (q.Modified != null ? q.Modified.ToString() : null),
                "AdminQuestionInfo.NoDate");

            // Blank spacer row between the metadata table and the question body.
            RenderSetting(table, "", "", "");

            // Die eigentliche Frage
            RenderSubQuestion(q, col);
        }
        #endregion

        #region Hilfsfunktionen

        /// <summary>
        /// One label/value row with no colspans and the default QuestionSetting/QuestionValue
        /// classes.
        /// </summary>
        private void RenderSetting(ParagraphTable table, string nameResId, string value, string emptyResId)
        {
            RenderSetting(table, nameResId, value, emptyResId, "", "");
        }

        /// <summary>
        /// One label/value row with the given colspans and the default CSS classes.
        /// </summary>
        private void RenderSetting(ParagraphTable table, string nameResId, string value, string emptyResId,
                                   string colspanName, string colspanValue)
        {
            RenderSetting(table, nameResId, value, emptyResId, colspanName, colspanValue, "QuestionSetting", "QuestionValue");
        }

        /// <summary>
        /// Writes one row of two cells: the localized label, or &amp;nbsp; when nameResId is empty,
        /// and the value. An empty value is replaced by the localized emptyResId text, or by
        /// &amp;nbsp; when that is empty too, so no cell collapses. Calling it with all empty
        /// strings therefore yields a blank spacer row.
        /// </summary>
        private void RenderSetting(ParagraphTable table, string nameResId, string value, string emptyResId,
                                   string colspanName, string colspanValue, string labelCss, string valueCss)
        {
            TableRow rowDetails = table.AddRow("top");
            RowColumn colDetails = rowDetails.AddColumn("left", "");
            colDetails.ColSpan = colspanName;
            colDetails.Attributes["valign"] = "top";
            colDetails.CssClass = labelCss;
            colDetails.AddParagraph("", nameResId != "" ? AppUser.ResourceString(nameResId) : "&nbsp;");
            colDetails = rowDetails.AddColumn("left", "");
            colDetails.ColSpan = colspanValue;
            colDetails.CssClass = valueCss;
            if (value != "")
                colDetails.AddParagraph("", value);
            else
                colDetails.AddParagraph("", emptyResId != "" ? AppUser.ResourceString(emptyResId) : "&nbsp;");
        }

        /// <summary>
        /// Two label/value pairs in one four-cell row, each pair using the same empty-value
        /// fallbacks as the single-pair overload; the CSS classes are fixed and no colspans are
        /// set.
        /// </summary>
        private void RenderSetting(ParagraphTable table, string nameResId1, string value1, string emptyResId1,
                                   string nameResId2, string value2, string emptyResId2)
        {
            TableRow rowDetails = table.AddRow("top");
            RowColumn colDetails;
            colDetails = rowDetails.AddColumn("left", "");
            colDetails.Attributes["valign"] = "top";
            colDetails.CssClass = "QuestionSetting";
            colDetails.AddParagraph("", nameResId1 != "" ? AppUser.ResourceString(nameResId1) : "&nbsp;");
            colDetails = rowDetails.AddColumn("left", "");
            colDetails.CssClass = "QuestionValue";
            if (value1 != "")
                colDetails.AddParagraph("", value1);
            else
                colDetails.AddParagraph("", emptyResId1 != "" ? AppUser.ResourceString(emptyResId1) : "&nbsp;");
            colDetails = rowDetails.AddColumn("left", "");
            colDetails.Attributes["valign"] = "top";
            colDetails.CssClass = "QuestionSetting";
            colDetails.AddParagraph("", nameResId2 != "" ? AppUser.ResourceString(nameResId2) : "&nbsp;");
            colDetails = rowDetails.AddColumn("left", "");
            colDetails.CssClass = "QuestionValue";
            if (value2 != "")
                colDetails.AddParagraph("", value2);
            else
                colDetails.AddParagraph("", emptyResId2 != "" ? AppUser.ResourceString(emptyResId2) : "&nbsp;");
        }

        /// <summary>
        /// Writes the type heading and text of q, then handles each element in turn. Nested
        /// questions recurse into the same column. Answer parts get an "Answers" heading followed
        /// by their details.
        /// </summary>
        private void RenderSubQuestion(Question q, PageColumn col)
        {
            col.AddParagraph("H4", Question.GetTypeName(q.Type, AppUser)).CssClass = "QuestionType";
            RenderLayoutableElements(q.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
            foreach (QuestionElement el in q.QuestionElements)
            {
                if (el is Question)
                    RenderSubQuestion((Question)el, col);
                else
                {
                    // Cloze and cloze-pulldown parts skip printing their full text here; the
                    // branches below print the first and last layoutable elements around the
                    // answers instead.
                    if (q.Type != Question.QuestionType.Cloze && q.Type != Question.QuestionType.ClozePulldown)
                        RenderLayoutableElements(el.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                    if (el is QuestionPartChoice)
                    {
                        QuestionPartChoice qpc = (QuestionPartChoice)el;
                        // Round-bracket marks are used only when exactly one answer is selectable
                        // and the question is not multiple choice; otherwise square brackets are
                        // used.
                        bool singleChoice = qpc.SelectableAnswers == 1 && !(q.Type == Question.QuestionType.MultipleChoice);
                        if (q.Type == Question.QuestionType.ClozePulldown)
                        {
                            RenderFirstLayoutableElements(el.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartChoice(qpc, singleChoice, col);
                            RenderLastLayoutableElements(el.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                        }
                        else
                        {
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartChoice(qpc, singleChoice, col);
                        }
                    }
                    else if (el is QuestionPartValue)
                    {
                        if (q.Type == Question.QuestionType.Cloze)
                        {
                            RenderFirstLayoutableElements(el.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartValue((QuestionPartValue)el, col);
                            RenderLastLayoutableElements(el.LayoutableElements, col, LanguageId, "ExerciseBookletQuestionText");
                        }
                        else
                        {
                            col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                            RenderQuestionPartValue((QuestionPartValue)el, col);
                        }
                    }
                    else if (el is QuestionPartOpen)
                    {
                        col.AddParagraph("H4", AppUser.ResourceString("AdminTestQuestionPreview.Answers")).CssClass = "QuestionType";
                        RenderQuestionPartOpen((QuestionPartOpen)el, col);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one table row per answer part, with a mark, a dash and the answer text. A part is
        /// marked "x" when the first choice specification that refers to it reports it correct: a
        /// correct single-choice part shows "(x)", and a wrong multiple-choice part shows
        /// "[&amp;nbsp;]". Parts with no matching specification stay unmarked, and no table is
        /// created when there are no parts.
        /// </summary>
        private void RenderQuestionPartChoice(QuestionPartChoice qpc, bool singleChoice, PageColumn pageCol)
        {
            if (qpc.AnswerParts.Count > 0)
            {
                ParagraphTable table = pageCol.AddParagraph("", "").AddTable(null, null, null, null);
                foreach (AnswerPartChoice ap in qpc.AnswerParts)
                {
                    TableRow row = table.AddRow("top");

                    bool selected = false;
                    foreach (AnswerSpecification aspec in qpc.AnswerSpecifications)
                    {
                        if (aspec is AnswerChoiceSpecification)
                        {
                            AnswerChoiceSpecification aspecAnc = (AnswerChoiceSpecification)aspec;
                            if (aspecAnc.Answer is AnswerChoice)
                            {
                                AnswerChoice ac = (AnswerChoice)aspecAnc.Answer;
                                if (ac.AnswerPartId == ap.Id)
                                {
                                    selected = aspecAnc.IsCorrectAnswer(ac);
                                    break;
                                }
                            }
                        }
                    }

                    RowColumn rowcol;

                    rowcol = row.AddColumn("left", null);
                    rowcol.CssClass = "ExerciseBookletAnswerNr";
                    string s = (singleChoice ? "(" : "[") + (selected ? "x" : "&nbsp;") + (singleChoice ? ")" : "]");
                    rowcol.AddParagraph("", s);
                    rowcol = row.AddColumn("left", null);
                    rowcol.AddParagraph("", "-");

                    rowcol = row.AddColumn("left", null);
                    rowcol.CssClass = "ExerciseBookletAnswerText";
                    RenderLayoutableElements(ap.LayoutableElements, rowcol, LanguageId, null);
                }
            }
        }

        /// <summary>
        /// Lists the expected answer of each value specification. Texts are shown as "- text", and
        /// numbers as "- 5" or as a range "- 1 ... 3" when the bounds differ. Dates use
        /// Options.DateFormat with no dash; without a year every "y" is removed from the format, so
        /// "dd.MM.yyyy" becomes "dd.MM.".
        /// </summary>
        private void RenderQuestionPartValue(QuestionPartValue qpv, PageColumn col)
        {
            foreach (AnswerSpecification aspec in qpv.AnswerSpecifications)
            {
                if (aspec is AnswerValueSpecification)
                {
                    AnswerValueSpecification aspecAnc = (AnswerValueSpecification)aspec;
                    if (aspecAnc.Answer is AnswerValueText)
                        col.AddParagraph("P", "- " + ((AnswerValueText)aspecAnc.Answer).GetText(LanguageId));
                    else if (aspecAnc.Answer is AnswerValueNumber)
                    {
                        AnswerValueNumber nc = (AnswerValueNumber)aspecAnc.Answer;
                        if (nc.LowerBound == nc.UpperBound)
                            col.AddParagraph("P", "- " + nc.LowerBound);
                        else
                            col.AddParagraph("P", "- " + nc.LowerBound + " ... " + nc.UpperBound);
                    }
                    else if (aspecAnc.Answer is AnswerValueDate)
                        col.AddParagraph("P", ((AnswerValueDate)aspecAnc.Answer).LowerBound.ToString(
                            ((AnswerValueDate)aspecAnc.Answer).WhithoutYear ? Options.DateFormat.Replace("y", "") : Options.DateFormat));
                }
            }
        }

        /// <summary>
        /// For each open-answer specification, writes an optional sample text, the keyword list
        /// with its internal separator replaced by commas, and the minimum word count.
        /// </summary>
        private void RenderQuestionPartOpen(QuestionPartOpen qpo, PageColumn col)
        {
            foreach (AnswerSpecification aspec in qpo.AnswerSpecifications)
            {
                if (aspec is AnswerOpenSpecification)
                {
                    AnswerOpenSpecification aspecAnc = (AnswerOpenSpecification)aspec;
                    if (aspecAnc.Answer is AnswerValueText)
                        col.AddParagraph("P", "- " + ((AnswerValueText)aspecAnc.Answer).GetText(LanguageId));
                    col.AddParagraph("P", string.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.KeyWords"), aspecAnc.KeyWords.GetText(LanguageId).Replace(AnswerOpenSpecification.KeyWordsSeparator, ',')));
                    col.AddParagraph("P", string.Format("{0} {1}", AppUser.ResourceStringWithSeparator("PrintQuestionRendering.MinWordCount"), aspecAnc.MinWordCount));
                }
            }
        }

        /// <summary>
        /// Returns "firstname lastname" from the user record, or an empty string when the id is
        /// null or no record is found.
        /// </summary>
        private string GetAuthorNameById(int? nAuthorIntCnt)
        {
            if (nAuthorIntCnt == null)
                return "";

            DataRow dr = BOUser.SelectByID(nAuthorIntCnt.Value);
            if (dr == null)
                return "";
            return dr["firstname"].ToString() + " " + dr["lastname"].ToString();
        }

        /// <summary>
        /// Answer-specification count of the first QuestionPart among the elements, or 0 if there
        /// is none.
        /// </summary>
        private int GetAnswerPartCount(Question q)
        {
            foreach (QuestionElement el in q.QuestionElements)
            {
                if (el is QuestionPart)
                    return ((QuestionPart)el).AnswerSpecifications.Count;
            }
            return 0;
        }

        #endregion
    }
}
