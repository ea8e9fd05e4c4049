/*
 * Maps language ids to plain strings. Its lookups either return exactly the requested language or
 * fall back to another one. Fallback takes the first non-empty text in the dictionary's
 * enumeration order. XML writes one Text element per language inside the root, and reading adds
 * the texts language by language through AddText. Clone builds a new dictionary holding the same
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A plain text in several languages, keyed by language id.
    /// </summary>
    [Serializable]
    public class PlainMultilingualText : IXmlSerializable, ICloneable
    {
        private const string XML_TAG_ROOT = "PlainMultilingualText";
        private const string XML_TAG_TEXT = "Text";
        private const string XML_ATT_LANGUAGE = "languageId";

        /// <summary>
        /// The dictionary is never replaced, only filled. FromXml adds to the one already here, so
        /// reading into an instance that has texts keeps any language the XML lacks.
        /// </summary>
        private readonly Dictionary<int, string> _texts = new Dictionary<int, string>();

        public PlainMultilingualText()
        {
        }

        public static PlainMultilingualText New(string text, int languageId)
        {
            PlainMultilingualText result = new PlainMultilingualText();
            result.AddText(text, languageId);
            return result;
        }

        public static PlainMultilingualText NewFromXml(XmlReader reader, SerializeOptions options)
        {
            PlainMultilingualText result = new PlainMultilingualText();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// Sets the text of a language, replacing one set before.
        /// </summary>
        public void AddText(string text, int languageId)
        {
            // Assigning through the indexer overwrites, so a duplicate language id never throws. A
            // null text may be stored, and GetText(languageId) then returns null.
            _texts[languageId] = text;
        }

        public IEnumerable<int> GetLanguages()
        {
            // This returns a copy of the keys, so callers can add texts while they iterate.
            return new List<int>(_texts.Keys);
        }

        /// <summary>
        /// The text of the language, or null when it has none.
        /// </summary>
        public string GetText(int languageId)
        {
            string text;
            return _texts.TryGetValue(languageId, out text) ? text : null;
        }

        /// <summary>
        /// With fallback, a language without text gives the first non-empty text of another
        /// language (empty string when there is none).
        /// </summary>
        public string GetText(int languageId, bool fallback)
        {
            string text = GetText(languageId);
            // Without fallback the plain lookup is returned as it is, null included. With fallback
            // an empty string also starts the search. For example, with texts {1:"", 2:"Hello"},
            // asking for 1 with fallback gives "Hello".
            if (!string.IsNullOrEmpty(text) || !fallback)
            {
                return text;
            }
            foreach (string other in _texts.Values)
            {
                if (!string.IsNullOrEmpty(other))
                {
                    return other;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// GetText(languageId, fallback) with its HTML stripped as given.
        /// </summary>
        public string GetText(int languageId, WELRODOR.Utils.HtmlStringTools.EStripType stripType, bool fallback)
        {
            return WELRODOR.Utils.HtmlStringTools.StripHTML(GetText(languageId, fallback), stripType);
        }

        /// <summary>
        /// The text of the first preferred language that has one, else of any language.
        /// </summary>
        public string GetText(LanguagePrefs langPrefs)
        {
            // Preferred languages are tried in list order, and empty texts are skipped. If none
            // has text, GetText(0, true) returns language 0's text if it has one, else the first
            // non-empty text, else an empty string.
            foreach (int languageId in langPrefs.getLanguageList())
            {
                string text = GetText(languageId);
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
            return GetText(0, true);
        }

        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("PlainMultilingualText.FromXml: Couldn't find root tag (PlainMultilingualText), read " + reader.Name);
            }
            // A self-closing root has no end tag, so returning here keeps the loop below from
            // reading past the element.
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.Name == XML_TAG_TEXT && reader.NodeType == XmlNodeType.Element)
                {
                    int languageId = int.Parse(reader.GetAttribute(XML_ATT_LANGUAGE), SerializeOptions.s_SerializeCulture);
                    // An empty Text element is stored as an empty string; otherwise ReadString
                    // takes the element's text content.
                    AddText(reader.IsEmptyElement ? string.Empty : reader.ReadString(), languageId);
                }
                reader.Read();
            }
        }

        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            foreach (KeyValuePair<int, string> text in _texts)
            {
                writer.WriteStartElement(XML_TAG_TEXT);
                writer.WriteAttributeString(XML_ATT_LANGUAGE, text.Key.ToString(SerializeOptions.s_SerializeCulture));
                writer.WriteString(text.Value ?? string.Empty);
                writer.WriteEndElement();
            }
            // WriteFullEndElement writes a separate end tag even when there are no languages,
            // instead of a self-closing element.
            writer.WriteFullEndElement();
        }

        public object Clone()
        {
            PlainMultilingualText result = new PlainMultilingualText();
            foreach (KeyValuePair<int, string> text in _texts)
            {
                result.AddText(text.Value, text.Key);
            }
            return result;
        }
    }
}
