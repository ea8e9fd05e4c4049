/*
 * Holds a text answer in a PlainMultilingualText and writes it as that text nested in its own root
 * element. GetText() returns the inner object itself, not a copy, so changing it changes the
 * answer. Clone copies the text through the copy constructor.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A text answer in one or more languages.
    /// </summary>
    [Serializable]
    public class AnswerValueText : AnswerValue
    {
        private const string XML_TAG_ROOT = "AnswerValueText";

        private PlainMultilingualText _text = new PlainMultilingualText();

        private AnswerValueText()
        {
        }

        protected AnswerValueText(AnswerValueText that) : base(that)
        {
            // The inner text is cloned so the copy and the original don't share one dictionary.
            _text = (PlainMultilingualText)that._text.Clone();
        }

        public static AnswerValueText New(string text, int languageId)
        {
            AnswerValueText result = new AnswerValueText();
            result._text.AddText(text, languageId);
            return result;
        }

        public static AnswerValueText NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerValueText result = new AnswerValueText();
            result.FromXml(reader, options);
            return result;
        }

        public string GetText(int languageId)
        {
            return _text.GetText(languageId);
        }

        public PlainMultilingualText GetText()
        {
            return _text;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            ReadRoot(reader, XML_TAG_ROOT);
            // A self-closing root has no children and no end tag. Returning here leaves the text
            // empty instead of letting the loop read past the element.
            if (reader.IsEmptyElement)
                return;
            reader.Read();
            // The loop scans to the root end tag and also stops at end of input. If several
            // PlainMultilingualText children occur, the last one read wins.
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement) && !reader.EOF)
            {
                if (reader.Name == "PlainMultilingualText" && reader.NodeType == XmlNodeType.Element)
                    _text = PlainMultilingualText.NewFromXml(reader, options);
                reader.Read();
            }
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            _text.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerValueText(this);
        }
    }
}
