/*
 * Holds an HTML text in several languages inside a PlainMultilingualText and places it on the page
 * as a layoutable element. Its GetText overloads pass straight through to the inner text. Two
 * static helpers pick the MultilingualText elements out of a mixed element list, then join their
 * texts or take the first one, stripping HTML through HtmlStringTools. XML nests the Layout child
 * and then the inner text inside this class's own root.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using WELRODOR.Utils;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A rich (HTML) text of a question in several languages, placed like any layoutable element.
    /// </summary>
    [Serializable]
    public class MultilingualText : LayoutableElement
    {
        private const string XML_TAG_ROOT = "MultilingualText";

        private PlainMultilingualText _texts = new PlainMultilingualText();

        public MultilingualText()
        {
        }

        protected MultilingualText(MultilingualText that) : base(that)
        {
            // The inner text is cloned so the copy does not share its dictionary with the
            // original.
            _texts = (PlainMultilingualText)that._texts.Clone();
        }

        public static MultilingualText NewFromXml(XmlReader reader, SerializeOptions options)
        {
            MultilingualText result = new MultilingualText();
            result.FromXml(reader, options);
            return result;
        }

        public void AddText(string text, int languageId)
        {
            _texts.AddText(text, languageId);
        }

        public IEnumerable<int> GetLanguages()
        {
            return _texts.GetLanguages();
        }

        public string GetText(int languageId)
        {
            return _texts.GetText(languageId);
        }

        public string GetText(LanguagePrefs langPrefs)
        {
            return _texts.GetText(langPrefs);
        }

        public string GetText(int languageId, bool fallback)
        {
            return _texts.GetText(languageId, fallback);
        }

        /// <summary>
        /// The texts of the MultilingualText elements in the list in the given language (with
        /// fallback, else the first language that has one), stripped as given, one a line.
        /// </summary>
        public static string GetAllTexts(List<LayoutableElement> elements, int languageId, HtmlStringTools.EStripType stripType = HtmlStringTools.EStripType.keepHTML, bool fallback = false)
        {
            StringBuilder sb = new StringBuilder();
            foreach (LayoutableElement element in elements)
            {
                // Elements of other types give null and are skipped, and so are empty texts. So
                // three elements with texts "A", "" and "B" give "A" and "B" on two lines.
                string text = (element as MultilingualText)?.GetText(languageId, fallback);
                if (!string.IsNullOrEmpty(text))
                {
                    // The newline goes only between texts, so the result has no leading or
                    // trailing break.
                    if (sb.Length > 0)
                        sb.Append('\n');
                    sb.Append(text);
                }
            }
            // Stripping runs once, on the joined string with its newlines already in it, not on
            // each text.
            return HtmlStringTools.StripHTML(sb.ToString(), stripType);
        }

        /// <summary>
        /// The first non-empty text among the MultilingualText elements of the list, or "".
        /// </summary>
        public static string GetFirstText(List<LayoutableElement> elements, int languageId, HtmlStringTools.EStripType stripType = HtmlStringTools.EStripType.keepHTML)
        {
            foreach (LayoutableElement element in elements)
            {
                // There is no fallback here: an element without text in the language is passed
                // over, and the search goes on to the next element.
                if (element is MultilingualText mt && !string.IsNullOrEmpty(mt.GetText(languageId)))
                    return HtmlStringTools.StripHTML(mt.GetText(languageId), stripType);
            }
            return "";
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("MultilingualText.FromXml: Couldn't find root tag (MultilingualText), read " + reader.Name);
            }
            // This Read moves past the root start tag so base.FromXml finds Layout. The loop then
            // reads to the root end tag, and a later PlainMultilingualText replaces an earlier
            // one.
            reader.Read();
            base.FromXml(reader, options);
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.Name == "PlainMultilingualText" && reader.NodeType == XmlNodeType.Element)
                {
                    _texts = PlainMultilingualText.NewFromXml(reader, options);
                }
                reader.Read();
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            // Layout is written before the texts, the order FromXml expects.
            _texts.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new MultilingualText(this);
        }
    }
}
