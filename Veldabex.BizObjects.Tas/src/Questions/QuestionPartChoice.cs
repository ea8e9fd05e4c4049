/*
 * Models a choice part whose answer parts are the AnswerPartChoice items among its layoutable
 * elements, while reading, writing, scoring and shuffling come from the shared base. Instances
 * come only from New, NewFromXml or Clone, because the no-argument constructor is private. Setting
 * Question runs LinkAnswerParts, which links each answer part and its choice elements back to
 * their owners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A part where the learner picks among answer parts (AnswerChoice answers, judged by
    /// AnswerChoiceSpecifications).
    /// </summary>
    [Serializable]
    public class QuestionPartChoice : QuestionPart
    {
        private const string XML_TAG_ROOT = "QuestionPartChoice";

        private QuestionPartChoice()
        {
        }

        protected QuestionPartChoice(QuestionPartChoice that) : base(that)
        {
        }

        public static QuestionPartChoice New()
        {
            return new QuestionPartChoice();
        }

        public static QuestionPartChoice NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartChoice result = new QuestionPartChoice();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The answer parts among the layoutable elements, in their order.
        /// </summary>
        public List<AnswerPartChoice> AnswerParts
        {
            // Each get builds a new list, so adding to or removing from it leaves the layoutable
            // elements unchanged.
            get { return LayoutableElements.OfType<AnswerPartChoice>().ToList(); }
        }

        protected override void LinkAnswerParts()
        {
            foreach (AnswerPartChoice part in AnswerParts)
            {
                part.QuestionPart = this;
                // Only AnswerElementChoice children get the back link to their part; other element
                // kinds are skipped.
                foreach (AnswerElementChoice element in part.LayoutableElements.OfType<AnswerElementChoice>())
                {
                    element.AnswerPart = part;
                }
            }
        }

        public void ShuffleAnswerParts(int seed)
        {
            // Only the positions of answer parts are permuted, and other layoutable elements keep
            // theirs; a seed of 0 keeps the order.
            ShuffleElements(seed, element => element is AnswerPartChoice);
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartChoice.FromXml: Couldn't find root tag (QuestionPartChoice), read " + reader.Name);
            }
            // With a null readChild, this part handles no tags of its own beyond the
            // specifications and answers blocks.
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
            return new QuestionPartChoice(this);
        }
    }
}
