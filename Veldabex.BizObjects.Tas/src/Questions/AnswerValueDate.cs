/*
 * Holds a date answer as the range LowerBound to UpperBound, using equal bounds for a single date,
 * plus a flag to leave the year out. Both bounds are written with XmlConvert in round-trip form,
 * which keeps each value's DateTimeKind. The flag is written as a withoutYear attribute of "true"
 * or "false". The copy constructor copies all three fields, and DateTime values are copied by
 * value.
 */
using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A date answer: a range from LowerBound to UpperBound.
    /// </summary>
    [Serializable]
    public class AnswerValueDate : AnswerValue
    {
        private const string XML_TAG_ROOT = "AnswerValueDate";

        public DateTime LowerBound;
        public DateTime UpperBound;

        /// <summary>
        /// Only day and month count; the year is neither shown nor compared.
        /// </summary>
        public bool WhithoutYear;

        private AnswerValueDate()
        {
        }

        protected AnswerValueDate(AnswerValueDate that) : base(that)
        {
            LowerBound = that.LowerBound;
            UpperBound = that.UpperBound;
            WhithoutYear = that.WhithoutYear;
        }

        public static AnswerValueDate New(DateTime lowerBound, DateTime upperBound)
        {
            // New leaves the year flag false; set it afterwards for a day-and-month answer.
            return new AnswerValueDate { LowerBound = lowerBound, UpperBound = upperBound };
        }

        public static AnswerValueDate NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerValueDate result = new AnswerValueDate();
            result.FromXml(reader, options);
            return result;
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            // ReadRoot only checks the tag and leaves the reader on the start tag, which is where
            // the attributes are read from.
            ReadRoot(reader, XML_TAG_ROOT);
            // Both bounds are read from required attributes; a value not in XML date-time form
            // makes XmlConvert throw FormatException.
            LowerBound = XmlConvert.ToDateTime(reader.GetAttribute("lowerBound"), XmlDateTimeSerializationMode.RoundtripKind);
            UpperBound = XmlConvert.ToDateTime(reader.GetAttribute("upperBound"), XmlDateTimeSerializationMode.RoundtripKind);
            // A missing attribute or any value other than "true" means the year is compared.
            WhithoutYear = reader.GetAttribute("withoutYear") == "true";
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            // Round-trip form writes UTC values with a trailing Z and local ones with their
            // offset, so FromXml restores the same Kind.
            writer.WriteAttributeString("lowerBound", XmlConvert.ToString(LowerBound, XmlDateTimeSerializationMode.RoundtripKind));
            writer.WriteAttributeString("upperBound", XmlConvert.ToString(UpperBound, XmlDateTimeSerializationMode.RoundtripKind));
            writer.WriteAttributeString("withoutYear", WhithoutYear ? "true" : "false");
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerValueDate(this);
        }
    }
}
