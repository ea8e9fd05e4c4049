using System.Globalization;

namespace Veldabex.BizObjects.Tas
{
    using WELRODOR.Utils;

    /// <summary>
    /// Per-render settings passed to question rendering. Culture defaults to de-DE and
    /// NavigationLanguageId to 1031 when the caller sets neither.
    /// </summary>
    public class RenderOptions
    {
        /// <summary>
        /// Make the current instance readonly. Used for external usage.
        /// </summary>
        public bool ReadOnly = true;

        /// <summary>
        /// Provide feedback to the user. Should be false if not going to show feedback to the user.
        /// </summary>
        public bool Feedback;

        /// <summary>
        /// Flag, indicates if the summary-feedback should be rendered with each question.
        /// </summary>
        public bool SummaryFeedback;

        /// <summary>
        /// The current culture of the user.
        /// </summary>
        public CultureInfo Culture = new CultureInfo("de-DE");

        /// <summary>
        /// The current binary directory of the application.
        /// </summary>
        public string BinaryDirectory = "";

        /// <summary>
        /// The path to the images. (The URL folder).
        /// </summary>
        public string ImagesPath = "";

        /// <summary>
        /// Any headlines or other text values will be displayed with this language.
        /// </summary>
        public int NavigationLanguageId = 1031;

        /// <summary>
        /// Flag, indicates if the solution should be shown or not.
        /// </summary>
        public bool ShowSolution;

        /// <summary>
        /// Ising this value for randomizing the showing of questionChoices and other linked random id's.
        /// </summary>
        public int RandomizeSeed;

        /// <summary>
        /// Flag, indicates if the rendering the offline mode is used.
        /// </summary>
        public bool OfflineMode;

        /// <summary>
        /// A collection of style definitions that the rendering should use.
        /// </summary>
        public CssDocument CssDocument = new CssDocument(string.Empty);
    }
}
