/*
 * Holds a numeric answer as a closed range with a flag for whole numbers, and carries it through
 * XML as three attributes on one element and through Clone by a copy constructor. The same type
 * serves as the expected range in a specification and as the learner's given value, which
 * AnswerValueSpecification reads from LowerBound. Reading and writing both use the invariant
 * culture, so a value written on one machine parses the same on another.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A number answer: a range from LowerBound to UpperBound, whole numbers where IntOnly.
    /// </summary>
    [Serializable]
    public class AnswerValueNumber : AnswerValue
    {
        private const string XML_TAG_ROOT = "AnswerValueNumber";

        public double LowerBound;
        public double UpperBound;
        public bool IntOnly;

        private AnswerValueNumber()
        {
        }

        protected AnswerValueNumber(AnswerValueNumber that) : base(that)
        {
            LowerBound = that.LowerBound;
            UpperBound = that.UpperBound;
            IntOnly = that.IntOnly;
        }

        public static AnswerValueNumber New(double lowerBound, double upperBound, bool intOnly)
        {
            return new AnswerValueNumber { LowerBound = lowerBound, UpperBound = upperBound, IntOnly = intOnly };
        }

        public static AnswerValueNumber NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerValueNumber result = new AnswerValueNumber();
            result.FromXml(reader, options);
            return result;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            ReadRoot(reader, XML_TAG_ROOT);
            // A missing attribute makes GetAttribute return null, and double.Parse then throws;
            // there is no default bound.
            LowerBound = double.Parse(reader.GetAttribute("lowerBound"), CultureInfo.InvariantCulture);
            UpperBound = double.Parse(reader.GetAttribute("upperBound"), CultureInfo.InvariantCulture);
            // Only the exact lowercase "true" gives true; "True" or a missing attribute reads as
            // false, which matches what ToXml writes.
            IntOnly = reader.GetAttribute("intOnly") == "true";
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // The "R" round-trip format keeps every digit needed, so FromXml restores the same
            // double and not a rounded one.
            writer.WriteAttributeString("lowerBound", LowerBound.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("upperBound", UpperBound.ToString("R", CultureInfo.InvariantCulture));
            writer.WriteAttributeString("intOnly", IntOnly ? "true" : "false");
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerValueNumber(this);
        }
    }
}
