/*
 * Models a hotspot part that holds an AnswerElementHotspot, the image the learner sets points on,
 * among its layoutable elements and also keeps a direct reference to it. The reference is restored
 * in three ways: New adds the given element and sets it, FromXml sets it through AddReadElement as
 * elements are read, and the copy constructor searches the elements present after the base copy.
 * Each path goes through the AnswerElement setter, so the element's back link to this part is
 * restored too. The image is also reported with the part's multilingual binaries.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A part where the learner sets points on an image (AnswerHotspot answers, judged by the
    /// round targets of AnswerHotspotSpecifications).
    /// </summary>
    [Serializable]
    public class QuestionPartHotspot : QuestionPart
    {
        private const string XML_TAG_ROOT = "QuestionPartHotspot";

        private AnswerElementHotspot _answerElement;

        private QuestionPartHotspot()
        {
        }

        protected QuestionPartHotspot(QuestionPartHotspot that) : base(that)
        {
            // If several hotspot elements are present, the last one becomes AnswerElement; if none
            // is present, it stays null.
            foreach (LayoutableElement element in LayoutableElements)
            {
                if (element is AnswerElementHotspot)
                {
                    AnswerElement = (AnswerElementHotspot)element;
                }
            }
        }

        public static QuestionPartHotspot New(AnswerElementHotspot answerElement)
        {
            QuestionPartHotspot result = new QuestionPartHotspot();
            // Both steps are needed: the copy constructor and AddReadElement look for the element
            // among the layoutable elements, while the reference gives direct access to it.
            result.LayoutableElements.Add(answerElement);
            result.AnswerElement = answerElement;
            return result;
        }

        public static QuestionPartHotspot NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartHotspot result = new QuestionPartHotspot();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The image the points are set on; it links back to this part.
        /// </summary>
        public AnswerElementHotspot AnswerElement
        {
            get { return _answerElement; }
            set
            {
                _answerElement = value;
                // A null value only clears the reference and sets no back link.
                if (value != null)
                {
                    value.QuestionPart = this;
                }
            }
        }

        public override void FillListOfMultilingualBinaries(List<MultilingualBinary> list)
        {
            base.FillListOfMultilingualBinaries(list);
            // Adds nothing when there is no answer element or it has no image, so null never
            // enters the list.
            if (_answerElement != null && _answerElement.Image != null)
            {
                list.Add(_answerElement.Image);
            }
        }

        protected override void AddReadElement(LayoutableElement element)
        {
            // The base handles the element first; a hotspot element then also becomes
            // AnswerElement, so of several the last one read wins.
            base.AddReadElement(element);
            if (element is AnswerElementHotspot)
            {
                AnswerElement = (AnswerElementHotspot)element;
            }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartHotspot.FromXml: Couldn't find root tag (QuestionPartHotspot), read " + reader.Name);
            }
            // No extra child reader is needed, since the hotspot element is picked up through
            // AddReadElement.
            ReadPart(reader, options, XML_TAG_ROOT, null);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            WritePart(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new QuestionPartHotspot(this);
        }
    }
}
