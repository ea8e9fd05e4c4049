/*
 * Records one drag in a mapping question: the id of the source element and the id of the target it
 * was placed on. It is written as an AnswerMapping element with sourceId and targetId attributes,
 * using Guid.ToString(), and read back through the Guid string constructor. Clone copies both ids,
 * and since Guid is a value type the copy shares nothing with the original.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A learner's mapping of one source answer part onto one target answer part, by their ids.
    /// </summary>
    [Serializable]
    public class AnswerMapping : Answer
    {
        private const string XML_TAG_ROOT = "AnswerMapping";

        public Guid SourceId;
        public Guid TargetId;

        protected AnswerMapping()
        {
        }

        protected AnswerMapping(AnswerMapping that) : base(that)
        {
            SourceId = that.SourceId;
            TargetId = that.TargetId;
        }

        public static AnswerMapping New(Guid sourceId, Guid targetId)
        {
            return new AnswerMapping() { SourceId = sourceId, TargetId = targetId };
        }

        public static AnswerMapping NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerMapping result = new AnswerMapping();
            result.FromXml(reader, options);
            return result;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerMapping.FromXml: Couldn't find root tag (AnswerMapping), read " + reader.Name);
            }
            // Both ids are required: a missing attribute passes null to the Guid constructor,
            // which throws, and a malformed one throws FormatException. The reader is left on the
            // start tag.
            SourceId = new Guid(reader.GetAttribute("sourceId"));
            TargetId = new Guid(reader.GetAttribute("targetId"));
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // Guid.ToString() gives the hyphenated 32-digit form, which the Guid(string)
            // constructor in FromXml accepts.
            writer.WriteAttributeString("sourceId", SourceId.ToString());
            writer.WriteAttributeString("targetId", TargetId.ToString());
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerMapping(this);
        }
    }
}
