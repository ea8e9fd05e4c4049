/*
 * Represents one option of a choice part, with content read and written by RichElement's
 * ReadChildren and WriteChildren inside an AnswerPartChoice element. Besides that content, its
 * only state is a link to its QuestionPartChoice, which the part sets. Binary serialization and
 * Clone do not carry that link over, so deserialized or cloned options have none until it is
 * assigned again.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// One option of a choice part, with the content shown for it.
    /// </summary>
    [Serializable]
    public class AnswerPartChoice : RichElement
    {
        private const string XML_TAG_ROOT = "AnswerPartChoice";

        /// <summary>
        /// Back reference to the owning part, skipped by binary serialization.
        /// </summary>
        [NonSerialized]
        private QuestionPartChoice _questionPart;

        private AnswerPartChoice()
        {
        }

        protected AnswerPartChoice(AnswerPartChoice that) : base(that)
        {
        }

        public static AnswerPartChoice New()
        {
            return new AnswerPartChoice();
        }

        /// <summary>
        /// The choice part this option belongs to; the part sets it.
        /// </summary>
        public QuestionPartChoice QuestionPart
        {
            get { return _questionPart; }
            set { _questionPart = value; }
        }

        public static AnswerPartChoice NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerPartChoice result = new AnswerPartChoice();
            result.FromXml(reader, options);
            return result;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerPartChoice.FromXml: Couldn't find root tag (AnswerPartChoice), read " + reader.Name);
            }
            // Steps past the root start tag so ReadChildren starts at the option's first content
            // node. The root tag name is passed along with it.
            reader.Read();
            ReadChildren(reader, options, XML_TAG_ROOT, null);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // Content is written inside the root element, the same place FromXml hands to
            // ReadChildren.
            WriteChildren(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // The clone gets the base content through the copy constructor but no QuestionPart.
            return new AnswerPartChoice(this);
        }
    }
}
