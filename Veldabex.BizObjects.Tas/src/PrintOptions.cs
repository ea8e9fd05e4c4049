using System;

namespace Veldabex.BizObjects.Tas
{
    /// <summary>
    /// The settings of a print rendering: the page's size in millimetres and the style of the
    /// tables printed.
    /// </summary>
    [Serializable]
    public class PrintOptions
    {
        /// <summary>
        /// The width of a page's printable row in millimetres (A4 less its margins).
        /// </summary>
        public const int PrintPageRowWidth = 170;

        /// <summary>
        /// The height in millimetres that a page's content may fill.
        /// </summary>
        public float PageContentHeight = 247;

        /// <summary>
        /// The CSS class that a printed data table gets.
        /// </summary>
        public string PrintStyleCss = "PrintTable";

        /// <summary>
        /// The letters that a printed line holds and that a word takes on average (with its
        /// space); they estimate the lines a text needs.
        /// </summary>
        public const int LettersPerLine = 80;
        public const int LettersPerWord = 6;

        /// <summary>
        /// The lines that a column of an answer pattern and of a question documentation holds.
        /// </summary>
        public int MaxLinesInAnswersColumn = 50;
        public int MaxLinesInDocumentationColumn = 50;

        /// <summary>
        /// The format of printed dates; a date without year drops its "y".
        /// </summary>
        public string DateFormat = "dd.MM.yyyy";

        /// <summary>
        /// The page footer's left and right text and whether the pages are numbered.
        /// </summary>
        public string FooterLeft;
        public string FooterRight;
        public bool PrintPageNumbers;

        /// <summary>
        /// Who the output is for: the learner's own view, the test player, else an administrator.
        /// </summary>
        public bool RenderForLearnerView;
        public bool RenderForTasPlayer;

        /// <summary>
        /// The language of the texts around the results; -1 for the user's language.
        /// </summary>
        public int NavigationLanguageId = -1;

        /// <summary>
        /// The application's root URL, ending in "/", that links are built on.
        /// </summary>
        public string RootUrl = "/";
    }
}
