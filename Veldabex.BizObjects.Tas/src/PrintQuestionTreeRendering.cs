/*
 * Renders a list of question-tree items, questions and categories, into one printed document with
 * continuous page numbering. For each id a child renderer is created with this object as parent
 * and given the user and options. The child renders its pages and appends them under this object's
 * Root. After the last item the combined tree is written once, and progress is reported through
 * the feedback delegate when one is given.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Veldabex.BizObjects.Tas.DataLayers;
using Veldabex.BizObjects.Tas.Questions;
using WELRODOR.Utils;
using Veldabex.BizObjects.Tas.Categories;

namespace Veldabex.BizObjects.Tas
{
    public class PrintQuestionTreeRendering : PrintRendering
    {
        /// <summary>
        /// Child renderers for the current item; a new instance replaces them for every id.
        /// </summary>
        private PrintQuestionCategoryRendering _questionCategory;
        private PrintQuestionRendering _questionRendering;

        public PrintQuestionTreeRendering(DataLayer datalayer)
            : base(datalayer)
        {
        }

        public override void RenderObjectToWriter(List<string> ids, int languageId, PrintOptions options, TextWriter w,
            LongTermOperationFeedbackDelegate feedback)
        {
            // Running count of pages already emitted; each child starts at this value plus one.
            // For example, a 2-page question followed by a 3-page category get first pages 1 and
            // 3.
            int FirstPageNr = 0;
            if (ids != null)
            {
                if (feedback != null)
                    feedback(this, false, 0, AppUser.ResourceString("Print.ProgressbarPrepare"), null);
                int nQuestionCategoryCount = 0;
                Options = options;
                foreach (string questionTreeElementId in ids)
                {
                    nQuestionCategoryCount++;
                    // The first two characters form a type prefix and the rest is the GUID. A
                    // leading "Q" selects a question; any other prefix is treated as a category.
                    Guid questionId = new Guid(questionTreeElementId.Substring(2));

                    if (questionTreeElementId.StartsWith("Q"))
                    {
                        Question q = _dataLayer.GetQuestion(questionId, new SerializeOptions());
                        _questionRendering = new PrintQuestionRendering(this);
                        _questionRendering.AutoPageNumbers = true;
                        _questionRendering.AppUser = AppUser;
                        _questionRendering.Options = options;
                        _questionRendering.RenderQuestion(q);
                        _questionRendering.FirstPageNr = FirstPageNr + 1;
                        _questionRendering.RenderToXML(Root);
                        FirstPageNr += _questionRendering.Pages.Count;
                        // Progress uses integer division, so three ids report 33, 66 and 100.
                        if (feedback != null)
                            feedback(this, false, 100 * nQuestionCategoryCount / ids.Count,
                                AppUser.ResourceStringWithSeparator("Print.ProgressbarPrepareQuestion")
                                + (q.Name != null ? q.Name.GetText(AppUser.LanguageId, true) : ""), null);
                    }
                    else
                    {
                        QuestionCategory qCategory = _dataLayer.GetSingleQuestionCategory(questionId);
                        _questionCategory = new PrintQuestionCategoryRendering(this);
                        _questionCategory.AutoPageNumbers = true;
                        _questionCategory.AppUser = AppUser;
                        _questionCategory.Options = options;
                        _questionCategory.RenderQuestionCategory(qCategory);
                        _questionCategory.FirstPageNr = FirstPageNr + 1;
                        _questionCategory.RenderToXML(Root);
                        FirstPageNr += _questionCategory.Pages.Count;
                        if (feedback != null)
                            feedback(this, false, 100 * nQuestionCategoryCount / ids.Count,
                                AppUser.ResourceStringWithSeparator("Print.ProgressbarPrepareQuestionCategory")
                                + (qCategory.Name != null ? qCategory.Name.GetText(AppUser.LanguageId, true) : ""), null);
                    }
                }
                // With a null id list nothing is written and no feedback is sent.
                RenderToWriter(w);
                if (feedback != null)
                    feedback(this, false, 100, null, HtmlCode.ToString());
            }
        }

        /// <summary>
        /// Renders with the stored ids, language, options and writer, then sends one more callback
        /// with the completion flag set.
        /// </summary>
        public override void Run(LongTermOperationFeedbackDelegate feedback)
        {
            RenderObjectToWriter(Ids, LanguageId, Options, Writer, feedback);
            if (feedback != null)
                feedback(this, true, 100, null, HtmlCode.ToString());
        }
    }
}
