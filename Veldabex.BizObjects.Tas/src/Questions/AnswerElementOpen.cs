/*
 * Holds the text area of an open question part as a layoutable element. It wraps whatever
 * LayoutableElement serializes in an AnswerElementOpen element and clones through a copy
 * constructor. Instances come only from New or NewFromXml, because the parameterless constructor
 * is private. The owning QuestionPartOpen is linked afterwards through QuestionPart; neither
 * binary serialization nor Clone carries that link over.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// The text area of an open part.
    /// </summary>
    [Serializable]
    public class AnswerElementOpen : LayoutableElement, ICloneable
    {
        private const string XML_TAG_ROOT = "AnswerElementOpen";

        /// <summary>
        /// Back reference to the owning part, skipped by binary serialization, so it is null after
        /// deserializing until the part assigns it again.
        /// </summary>
        [NonSerialized]
        private QuestionPartOpen _questionPart;

        private AnswerElementOpen()
        {
        }

        protected AnswerElementOpen(AnswerElementOpen that) : base(that)
        {
        }

        public static AnswerElementOpen New()
        {
            return new AnswerElementOpen();
        }

        public static AnswerElementOpen NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerElementOpen result = new AnswerElementOpen();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The part this input belongs to; the part sets it.
        /// </summary>
        public QuestionPartOpen QuestionPart
        {
            get { return _questionPart; }
            set { _questionPart = value; }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerElementOpen.FromXml: Couldn't find root tag (AnswerElementOpen), read " + reader.Name);
            }
            // Moves past the root start tag so the base class reads from the content inside it,
            // not from this wrapper element.
            reader.Read();
            base.FromXml(reader, options);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // Writes the same root tag FromXml checks for, so output from ToXml reads back through
            // NewFromXml.
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            // The copy constructor cannot reach the private back reference, so the clone has no
            // QuestionPart until its part sets one.
            return new AnswerElementOpen(this);
        }
    }
}
