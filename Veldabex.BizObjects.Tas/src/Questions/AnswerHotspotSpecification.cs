/*
 * Judges hotspot answers by distance. A point counts as correct when it lies within Radius pixels
 * of the centre AnswerHotspot held as the specification's Answer. No point is ever marked
 * incorrect by this class. The XML is an AnswerHotspotSpecification element with a radius
 * attribute, wrapping the base Specification child that carries the ratings and the centre.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A round target on a hotspot image: its centre (the answer) and radius in pixels. A point
    /// on or inside the circle hits it.
    /// </summary>
    [Serializable]
    public class AnswerHotspotSpecification : AnswerSpecification
    {
        private const string XML_TAG_ROOT = "AnswerHotspotSpecification";

        public int Radius;

        private AnswerHotspotSpecification()
        {
        }

        protected AnswerHotspotSpecification(AnswerHotspotSpecification that) : base(that)
        {
            Radius = that.Radius;
        }

        public static AnswerHotspotSpecification New(AnswerHotspot centre, int radius)
        {
            return new AnswerHotspotSpecification() { Answer = centre, Radius = radius };
        }

        public static AnswerHotspotSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerHotspotSpecification result = new AnswerHotspotSpecification();
            result.FromXml(reader, options);
            return result;
        }

        public override bool IsCorrectAnswer(Answer answer)
        {
            AnswerHotspot point = answer as AnswerHotspot;
            AnswerHotspot centre = Answer as AnswerHotspot;
            // Any other answer type, or a specification without a centre, is never correct; with
            // no centre, IsRequired in the base class is therefore false.
            if (point == null || centre == null)
            {
                return false;
            }
            // Compares squared distances, so no square root is needed, and squares them in long so
            // large differences do not overflow int. Example: centre (100,50), radius 10, point
            // (106,58) gives dx 6 and dy 8, and 36 + 64 = 100 <= 100, so a point exactly on the
            // circle is a hit.
            long dx = point.X - centre.X;
            long dy = point.Y - centre.Y;
            return dx * dx + dy * dy <= (long)Radius * Radius;
        }

        /// <summary>
        /// A target never marks a point as wrong; a point that hits no target is.
        /// </summary>
        public override bool IsIncorrectAnswer(Answer answer)
        {
            return false;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerHotspotSpecification.FromXml: Couldn't find root tag (AnswerHotspotSpecification), read " + reader.Name);
            }
            // The radius attribute is required; if it is missing, int.Parse gets null and throws.
            Radius = int.Parse(reader.GetAttribute("radius"), SerializeOptions.s_SerializeCulture);
            // Steps onto the Specification child for the base class, which leaves the reader on
            // that child's end tag.
            reader.Read();
            base.FromXml(reader, options);
            // Moves on to this element's own end tag, where AnswerSpecification.NewFromXml expects
            // its readers to stop.
            reader.Read();
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString("radius", Radius.ToString(SerializeOptions.s_SerializeCulture));
            // The base Specification child is written inside this element after the radius
            // attribute, the layout FromXml expects.
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerHotspotSpecification(this);
        }
    }
}
