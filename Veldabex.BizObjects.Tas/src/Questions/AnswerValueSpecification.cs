/*
 * Judges a learner's answer against one expected value and picks the comparison from the runtime
 * types of both: text, number or date. If the two types differ, or are of any other type, the
 * answer is never correct. IsIncorrectAnswer never flags an answer, so only a match decides the
 * result. In XML, the base specification's content is wrapped in this class's own root element.
 */
using System;
using System.Linq;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// The value a value part expects: a text (equal in any language, ignoring case and outer
    /// blanks), a number inside the range, or a date inside the range (day and month only when
    /// the date is without year).
    /// </summary>
    [Serializable]
    public class AnswerValueSpecification : AnswerSpecification
    {
        private const string XML_TAG_ROOT = "AnswerValueSpecification";

        private AnswerValueSpecification()
        {
        }

        protected AnswerValueSpecification(AnswerValueSpecification that) : base(that)
        {
        }

        public static AnswerValueSpecification New(AnswerValue answer)
        {
            return new AnswerValueSpecification() { Answer = answer };
        }

        public static AnswerValueSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            AnswerValueSpecification result = new AnswerValueSpecification();
            result.FromXml(reader, options);
            return result;
        }

        public override bool IsCorrectAnswer(Answer answer)
        {
            if (Answer is AnswerValueText && answer is AnswerValueText)
            {
                PlainMultilingualText expected = ((AnswerValueText)Answer).GetText();
                PlainMultilingualText given = ((AnswerValueText)answer).GetText();
                // A match in any pair of languages counts. Each given language is compared with
                // each expected language after trimming, ignoring case in the current culture, and
                // a missing text counts as empty. So " paris " given in one language matches
                // "Paris" expected in another.
                return given.GetLanguages().Any(g => expected.GetLanguages().Any(e =>
                    string.Equals((given.GetText(g) ?? "").Trim(), (expected.GetText(e) ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase)));
            }
            if (Answer is AnswerValueNumber && answer is AnswerValueNumber)
            {
                AnswerValueNumber range = (AnswerValueNumber)Answer;
                // The given number is read from its LowerBound. Both bounds of the expected range
                // are inclusive, so a range of 2 to 5 accepts 2 and 5 but not 5.5.
                double value = ((AnswerValueNumber)answer).LowerBound;
                return range.LowerBound <= value && value <= range.UpperBound;
            }
            if (Answer is AnswerValueDate && answer is AnswerValueDate)
            {
                AnswerValueDate range = (AnswerValueDate)Answer;
                // The time of day is dropped from the given date, and the range bounds are cut to
                // dates below, so only calendar days are compared.
                DateTime value = ((AnswerValueDate)answer).LowerBound.Date;
                if (range.WhithoutYear)
                {
                    // Month and day fold into one number, month*100+day. So 5 March gives 305 and
                    // 31 December gives 1231, which keeps calendar order within one year whatever
                    // the year is.
                    int day = value.Month * 100 + value.Day;
                    return range.LowerBound.Month * 100 + range.LowerBound.Day <= day && day <= range.UpperBound.Month * 100 + range.UpperBound.Day;
                }
                return range.LowerBound.Date <= value && value <= range.UpperBound.Date;
            }
            return false;
        }

        /// <summary>
        /// A value that meets no specification is wrong; a specification marks none as wrong.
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
                throw new ArgumentException("AnswerValueSpecification.FromXml: Couldn't find root tag (AnswerValueSpecification), read " + reader.Name);
            }
            // This Read steps past the root start tag so the base reads its own content. The
            // trailing Read advances one node past what the base leaves.
            reader.Read();
            base.FromXml(reader, options);
            reader.Read();
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            base.ToXml(writer, options);
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new AnswerValueSpecification(this);
        }
    }
}
