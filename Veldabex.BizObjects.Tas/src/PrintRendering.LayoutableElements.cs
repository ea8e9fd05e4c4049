using System.Collections.Generic;
using Veldabex.BizObjects.Tas.Questions;
using Veldabex.BizObjects.Tas.Rendering;

namespace Veldabex.BizObjects.Tas
{
    public abstract partial class PrintRendering
    {
        public const string ATTR_ID = "id";
        public const string ATTR_CLASS = "class";
        public const string ATTR_STYLE = "style";

        /// <summary>
        /// Measures printed texts in millimetres.
        /// </summary>
        protected RenderMetrics ac = new RenderMetrics(true);

        /// <summary>
        /// The ids that Run renders, where the rendering prints a list.
        /// </summary>
        public List<string> Ids;

        /// <summary>
        /// The learner whose data is printed.
        /// </summary>
        public int UserId;

        /// <summary>
        /// The title of the document part being rendered.
        /// </summary>
        public string RenderingTitle;

        /// <summary>
        /// The number of the page being laid out.
        /// </summary>
        public int PageNumber;

        /// <summary>
        /// The number that this rendering's first page has in the whole printed document; 0 where
        /// the rendering is the document.
        /// </summary>
        public int TotalPageNr;

        protected Mandator GetMandator
        {
            get { return BOMandator.GetMandator(AppUser.MandantId); }
        }

        /// <summary>
        /// A resource text in the printed language (LanguageId), else in the user's.
        /// </summary>
        public string ResourceString(string key)
        {
            return LanguageId > 0 ? AppUser.Mandator.ResourceString(key, LanguageId) : AppUser.ResourceString(key);
        }

        /// <summary>
        /// A label's resource text followed by a colon, as before a value.
        /// </summary>
        public string ResourceStringWithSeparator(string key)
        {
            return ResourceString(key) + ":";
        }

        /// <summary>
        /// Adds the texts and images of the elements to the column, a paragraph each; other
        /// elements (answer parts, input fields) are left to the caller.
        /// </summary>
        protected void RenderLayoutableElements(List<LayoutableElement> elements, PageColumn column, int languageId, string cssClass)
        {
            RenderElements(elements, 0, elements.Count, languageId, text => column.AddParagraph("", text).CssClass = cssClass);
        }

        /// <summary>
        /// Adds the texts and images of the elements to a table cell, a paragraph of the tag each.
        /// </summary>
        protected void RenderLayoutableElements(List<LayoutableElement> elements, string tag, RowColumn cell, int languageId, string cssClass)
        {
            RenderElements(elements, 0, elements.Count, languageId, text => cell.AddParagraph(tag, text).CssClass = cssClass);
        }

        protected void RenderLayoutableElements(List<LayoutableElement> elements, RowColumn cell, int languageId, string cssClass)
        {
            RenderLayoutableElements(elements, "", cell, languageId, cssClass);
        }

        /// <summary>
        /// The texts and images before the first other element (the gap of a cloze).
        /// </summary>
        protected void RenderFirstLayoutableElements(List<LayoutableElement> elements, PageColumn column, int languageId, string cssClass)
        {
            int gap = elements.FindIndex(e => !IsPrinted(e));
            RenderElements(elements, 0, gap < 0 ? elements.Count : gap, languageId, text => column.AddParagraph("", text).CssClass = cssClass);
        }

        /// <summary>
        /// The texts and images after the last other element (the gap of a cloze); none where
        /// there is no other element.
        /// </summary>
        protected void RenderLastLayoutableElements(List<LayoutableElement> elements, PageColumn column, int languageId, string cssClass)
        {
            int gap = elements.FindLastIndex(e => !IsPrinted(e));
            RenderElements(elements, gap < 0 ? elements.Count : gap + 1, elements.Count, languageId, text => column.AddParagraph("", text).CssClass = cssClass);
        }

        /// <summary>
        /// The height in millimetres that the texts of the elements take at the width, a cell
        /// padding above and below each.
        /// </summary>
        protected float MeasureLayoutableElements(List<LayoutableElement> elements, int languageId, float width)
        {
            float height = 0f;
            foreach (LayoutableElement element in elements)
            {
                string text = PrintedText(element, languageId);
                if (text != null)
                    height += ac.MeasureHtmlTextHeight(text, width) + 2 * _renderCellPadding;
            }
            return height;
        }

        private static bool IsPrinted(LayoutableElement element)
        {
            return element is MultilingualText || element is MultilingualBinary;
        }

        private void RenderElements(List<LayoutableElement> elements, int from, int to, int languageId, System.Action<string> add)
        {
            for (int i = from; i < to; i++)
            {
                string text = PrintedText(elements[i], languageId);
                if (text != null)
                    add(text);
            }
        }

        /// <summary>
        /// A text's HTML in the language (else another), an image as an img tag; null for other
        /// elements and empty texts.
        /// </summary>
        private static string PrintedText(LayoutableElement element, int languageId)
        {
            MultilingualText text = element as MultilingualText;
            if (text != null)
            {
                string html = text.GetText(languageId, true);
                return string.IsNullOrEmpty(html) ? null : html;
            }
            MultilingualBinary image = element as MultilingualBinary;
            if (image == null || image.GetLanguages().Count == 0)
                return null;
            int language = image.GetLanguages().Contains(languageId) ? languageId : image.GetLanguages()[0];
            Binary binary = image.GetBinary(language);
            return "<img src=\"" + HtmlRendering.BinaryStreamPage + "/" + binary.FileName + "?element_id=" + image.Id + "&amp;language_id=" + language
                + "\" alt=\"" + System.Web.HttpUtility.HtmlAttributeEncode(binary.FileName) + "\" />";
        }
    }
}
