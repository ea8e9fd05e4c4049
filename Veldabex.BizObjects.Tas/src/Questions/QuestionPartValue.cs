/*
 * Models a question part answered with a single value, where SubType tells whether the value is
 * text, a number or a date. The part keeps one AnswerElementValue both in LayoutableElements and
 * as AnswerElement, and the setter links the element back to the part. In XML, SubType is an
 * integer attribute on the root element; the layout and elements are read and written by ReadPart
 * and WritePart.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A part answered with one value of its SubType: a text, a number or a date (AnswerValue answers).
    /// </summary>
    [Serializable]
    public class QuestionPartValue : QuestionPart
    {
        private const string XML_TAG_ROOT = "QuestionPartValue";

        public enum ValueSubType
        {
            Text = 0,
            Numeric = 1,
            Date = 2
        }

        /// <summary>
        /// Text is the default, and it is also what FromXml gives a root tag with no subType
        /// attribute.
        /// </summary>
        public ValueSubType SubType = ValueSubType.Text;

        private AnswerElementValue _answerElement;

        private QuestionPartValue()
        {
        }

        /// <summary>
        /// SubType is copied by hand. The loop then relinks AnswerElement to the matching entry in
        /// the copied list, so the clone does not point at that's element.
        /// </summary>
        protected QuestionPartValue(QuestionPartValue that) : base(that)
        {
            SubType = that.SubType;
            foreach (LayoutableElement element in LayoutableElements)
            {
                if (element is AnswerElementValue)
                {
                    AnswerElement = (AnswerElementValue)element;
                }
            }
        }

        public static QuestionPartValue New(AnswerElementValue answerElement)
        {
            QuestionPartValue result = new QuestionPartValue();
            result.LayoutableElements.Add(answerElement);
            result.AnswerElement = answerElement;
            return result;
        }

        public static QuestionPartValue NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartValue result = new QuestionPartValue();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The input the learner answers in; it links back to this part.
        /// </summary>
        public AnswerElementValue AnswerElement
        {
            get { return _answerElement; }
            set
            {
                _answerElement = value;
                if (value != null)
                {
                    value.QuestionPart = this;
                }
            }
        }

        protected override void AddReadElement(LayoutableElement element)
        {
            base.AddReadElement(element);
            // The element is routed here while XML is read, so a part read from XML regains its
            // AnswerElement and back link.
            if (element is AnswerElementValue)
            {
                AnswerElement = (AnswerElementValue)element;
            }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartValue.FromXml: Couldn't find root tag (QuestionPartValue), read " + reader.Name);
            }
            // The attribute must be read before ReadPart, while the reader still stands on the
            // root start tag. A missing attribute becomes "0", which is Text. A non-numeric value
            // makes int.Parse throw FormatException. The cast does not check the range, so "7"
            // yields an unnamed ValueSubType.
            SubType = (ValueSubType)int.Parse(reader.GetAttribute("subType") ?? "0", SerializeOptions.s_SerializeCulture);
            ReadPart(reader, options, XML_TAG_ROOT, null);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // The enum is written as its number with the serialize culture, so Date is written as
            // subType="2". This is the form FromXml parses.
            writer.WriteAttributeString("subType", ((int)SubType).ToString(SerializeOptions.s_SerializeCulture));
            WritePart(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new QuestionPartValue(this);
        }
    }
}
