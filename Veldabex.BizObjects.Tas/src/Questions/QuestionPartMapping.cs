/*
 * Models a mapping part whose AnswerPartMapping elements are split by their Target flag into
 * sources and targets, with AnswerMapping answers naming a source id and a target id. Sources,
 * Targets and the private AnswerParts are computed from the layoutable elements on each get, so
 * they follow any reordering done by ShuffleAnswerParts. The copy constructor links the clone's
 * answer parts itself, and setting Question links them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A part where the learner drags source answer parts onto target answer parts (AnswerMapping
    /// answers).
    /// </summary>
    [Serializable]
    public class QuestionPartMapping : QuestionPart
    {
        private const string XML_TAG_ROOT = "QuestionPartMapping";

        private QuestionPartMapping()
        {
        }

        protected QuestionPartMapping(QuestionPartMapping that) : base(that)
        {
            // Links the copied answer parts to this copy right away instead of waiting for
            // Question to be set.
            LinkAnswerParts();
        }

        public static QuestionPartMapping New()
        {
            return new QuestionPartMapping();
        }

        public static QuestionPartMapping NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartMapping result = new QuestionPartMapping();
            result.FromXml(reader, options);
            return result;
        }

        private List<AnswerPartMapping> AnswerParts
        {
            get { return LayoutableElements.OfType<AnswerPartMapping>().ToList(); }
        }

        public List<AnswerPartMapping> Sources
        {
            // Parts whose Target is false are sources; each call builds a new list in layout
            // order.
            get { return AnswerParts.Where(part => !part.Target).ToList(); }
        }

        public List<AnswerPartMapping> Targets
        {
            get { return AnswerParts.Where(part => part.Target).ToList(); }
        }

        public void ShuffleAnswerParts(int seed)
        {
            ShuffleElements(seed, element => element is AnswerPartMapping);
        }

        /// <summary>
        /// Whether the learner mapped the same source onto the same target.
        /// </summary>
        public bool AnswerMadeByUser(AnswerMapping mapping)
        {
            // Compares ids only and ignores answers of other types, and an empty answer list gives
            // false. For example, a mapping with source s and target t counts as made only if one
            // given answer has both s and t.
            return Answers.OfType<AnswerMapping>().Any(answer => answer.SourceId == mapping.SourceId && answer.TargetId == mapping.TargetId);
        }

        protected override void LinkAnswerParts()
        {
            foreach (AnswerPartMapping part in AnswerParts)
            {
                // Only the part's own back link is set; unlike the choice part, no inner elements
                // are linked.
                part.QuestionPart = this;
            }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartMapping.FromXml: Couldn't find root tag (QuestionPartMapping), read " + reader.Name);
            }
            // A null readChild leaves everything beyond the specifications and answers blocks to
            // the base reading.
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
            return new QuestionPartMapping(this);
        }
    }
}
