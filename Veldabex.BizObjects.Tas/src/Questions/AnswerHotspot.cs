/*
 * Stores one click on a hotspot image as integer X and Y and writes it as an AnswerHotspot element
 * with x and y attributes. Both attributes are formatted with SerializeOptions.s_SerializeCulture,
 * the same culture FromXml parses with, so coordinates read back unchanged. Clone copies both
 * values through the copy constructor, and the class holds no references to share.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A point the learner set on a hotspot image, in pixels from its top left corner.
    /// </summary>
    [Serializable]
    public class AnswerHotspot : Answer
    {
        private const string XML_TAG_ROOT = "AnswerHotspot";

        public int X;
        public int Y;

        protected AnswerHotspot()
        {
        }

        protected AnswerHotspot(AnswerHotspot that) : base(that)
        {
            X = that.X;
            Y = that.Y;
        }

        public static AnswerHotspot New(int x, int y)
        {
            // The constructor is protected rather than private, so subclasses can build on it; New
            // fills both coordinates through an object initializer.
            return new AnswerHotspot() { X = x, Y = y };
        }

        public static AnswerHotspot NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerHotspot result = new AnswerHotspot();
            result.FromXml(reader, options);
            return result;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerHotspot.FromXml: Couldn't find root tag (AnswerHotspot), read " + reader.Name);
            }
            // Both attributes are required: a missing one gives null to int.Parse, which throws,
            // and a non-integer throws FormatException. FromXml reads attributes only and leaves
            // the reader on the element's start tag.
            X = int.Parse(reader.GetAttribute("x"), SerializeOptions.s_SerializeCulture);
            Y = int.Parse(reader.GetAttribute("y"), SerializeOptions.s_SerializeCulture);
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // The element has no children, so the whole answer lives in these two attributes.
            writer.WriteAttributeString("x", X.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("y", Y.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerHotspot(this);
        }
    }
}
