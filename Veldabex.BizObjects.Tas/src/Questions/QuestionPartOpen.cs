/*
 * Models a question part answered with free text, whose one AnswerElementOpen is both an entry in
 * LayoutableElements and the AnswerElement property. The factories and the copy constructor all
 * keep these two in step, and the AnswerElement setter links the element back to its part. When
 * XML is read, each element is routed through AddReadElement, which restores the link. FromXml
 * checks the root tag before handing the rest to ReadPart.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A part answered with free text in a text area (AnswerValueText answers).
    /// </summary>
    [Serializable]
    public class QuestionPartOpen : QuestionPart
    {
        private const string XML_TAG_ROOT = "QuestionPartOpen";

        private AnswerElementOpen _answerElement;

        private QuestionPartOpen()
        {
        }

        /// <summary>
        /// The loop finds the answer element in the copied LayoutableElements, so the clone's
        /// AnswerElement and its back link point into the clone's own list, not at that's element.
        /// With several AnswerElementOpen entries the last one wins, and with none AnswerElement
        /// stays null.
        /// </summary>
        protected QuestionPartOpen(QuestionPartOpen that) : base(that)
        {
            foreach (LayoutableElement element in LayoutableElements)
            {
                if (element is AnswerElementOpen)
                {
                    AnswerElement = (AnswerElementOpen)element;
                }
            }
        }

        public static QuestionPartOpen New(AnswerElementOpen answerElement)
        {
            QuestionPartOpen result = new QuestionPartOpen();
            // The element is added to the list so it is laid out, and set as AnswerElement so it
            // is linked back to this part.
            result.LayoutableElements.Add(answerElement);
            result.AnswerElement = answerElement;
            return result;
        }

        public static QuestionPartOpen NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartOpen result = new QuestionPartOpen();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The input the learner answers in; it links back to this part.
        /// </summary>
        public AnswerElementOpen AnswerElement
        {
            get { return _answerElement; }
            // A null value clears the field without touching any element, so an element set
            // earlier keeps its old back link.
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
            // The inherited AddReadElement runs first, so the element is also kept in the part's
            // elements when it becomes AnswerElement.
            if (element is AnswerElementOpen)
            {
                AnswerElement = (AnswerElementOpen)element;
            }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            // MoveToContent skips a leading declaration, whitespace or comments. An
            // ArgumentException follows unless the reader stands on a start tag named
            // QuestionPartOpen.
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartOpen.FromXml: Couldn't find root tag (QuestionPartOpen), read " + reader.Name);
            }
            ReadPart(reader, options, XML_TAG_ROOT, null);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            // The root element wraps everything WritePart emits, matching the tag FromXml requires
            // when reading it back.
            writer.WriteStartElement(XML_TAG_ROOT);
            WritePart(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new QuestionPartOpen(this);
        }
    }
}
