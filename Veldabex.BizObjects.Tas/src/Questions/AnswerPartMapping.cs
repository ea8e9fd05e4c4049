/*
 * Describes a draggable source or a drop target in a mapping part, holding the Target flag, the
 * Count and the drop offsets alongside RichElement content. ToXml always writes all four
 * attributes. FromXml falls back to defaults when one is missing: target false, count 1, offsets
 * 0. The owning QuestionPartMapping is linked through QuestionPart; neither binary serialization
 * nor Clone carries that link over.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A source or a target of a mapping part. A source can be dragged Count times; a target
    /// takes the sources dropped on it, placed OffsetLeft/OffsetTop pixels inside it.
    /// </summary>
    [Serializable]
    public class AnswerPartMapping : RichElement
    {
        private const string XML_TAG_ROOT = "AnswerPartMapping";

        public bool Target;
        /// <summary>
        /// Defaults to 1, a source used once; MultiSource turns true only above 1. The value is
        /// kept on targets too but is ignored there.
        /// </summary>
        public int Count = 1;
        public int OffsetLeft;
        public int OffsetTop;

        /// <summary>
        /// Back reference to the owning part, null after binary deserialization until the part sets
        /// it.
        /// </summary>
        [NonSerialized]
        private QuestionPartMapping _questionPart;

        private AnswerPartMapping()
        {
        }

        protected AnswerPartMapping(AnswerPartMapping that) : base(that)
        {
            Target = that.Target;
            Count = that.Count;
            OffsetLeft = that.OffsetLeft;
            OffsetTop = that.OffsetTop;
        }

        public static AnswerPartMapping New(bool target)
        {
            return new AnswerPartMapping() { Target = target };
        }

        public static AnswerPartMapping NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerPartMapping result = new AnswerPartMapping();
            result.FromXml(reader, options);
            return result;
        }

        /// <summary>
        /// The mapping part this source or target belongs to; the part sets it.
        /// </summary>
        public QuestionPartMapping QuestionPart
        {
            get { return _questionPart; }
            set { _questionPart = value; }
        }

        /// <summary>
        /// A source that can be mapped more than once.
        /// </summary>
        public bool MultiSource
        {
            // Example: a source with Count 3 is true, a target with Count 3 is false, and a source
            // with Count 1 or 0 is false.
            get { return !Target && Count > 1; }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerPartMapping.FromXml: Couldn't find root tag (AnswerPartMapping), read " + reader.Name);
            }
            // Only the exact lower-case "true" sets the flag, so "True" or "1" read as false.
            // ToXml writes "true" or "false", so its own output reads back correctly.
            Target = reader.GetAttribute("target") == "true";
            // Absent attributes take the defaults shown; a present but non-integer value throws
            // FormatException.
            Count = int.Parse(reader.GetAttribute("count") ?? "1", SerializeOptions.s_SerializeCulture);
            OffsetLeft = int.Parse(reader.GetAttribute("offsetLeft") ?? "0", SerializeOptions.s_SerializeCulture);
            OffsetTop = int.Parse(reader.GetAttribute("offsetTop") ?? "0", SerializeOptions.s_SerializeCulture);
            reader.Read();
            // Steps past the start tag so ReadChildren starts at the content nodes after the
            // attributes have been read.
            ReadChildren(reader, options, XML_TAG_ROOT, null);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString("target", Target ? "true" : "false");
            // Numbers use the same culture FromXml parses with, so the values read back unchanged.
            writer.WriteAttributeString("count", Count.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("offsetLeft", OffsetLeft.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("offsetTop", OffsetTop.ToString(SerializeOptions.s_SerializeCulture));
            WriteChildren(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerPartMapping(this);
        }
    }
}
