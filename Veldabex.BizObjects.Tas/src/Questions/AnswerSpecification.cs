using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// What a question part expects: an answer and how it is judged, with the points for a
    /// correct answer made (RatingCorrectMade) and for a wrong answer correctly left out
    /// (RatingCorrectNotMade). A specification whose own answer it judges correct is one the
    /// learner has to give.
    /// </summary>
    [Serializable]
    public abstract class AnswerSpecification : IXmlSerializable, ICloneable
    {
        private const string XML_TAG_SPEC = "Specification";

        public Answer Answer;
        public int RatingCorrectMade = 1;
        public int RatingCorrectNotMade = 1;

        protected AnswerSpecification()
        {
        }

        protected AnswerSpecification(AnswerSpecification that)
        {
            Answer = that.Answer == null ? null : (Answer)that.Answer.Clone();
            RatingCorrectMade = that.RatingCorrectMade;
            RatingCorrectNotMade = that.RatingCorrectNotMade;
        }

        public abstract bool IsCorrectAnswer(Answer answer);
        public abstract bool IsIncorrectAnswer(Answer answer);
        public abstract object Clone();

        /// <summary>
        /// True when the learner has to give this answer (its own answer is judged correct).
        /// </summary>
        public bool IsRequired
        {
            get { return Answer != null && IsCorrectAnswer(Answer); }
        }

        /// <summary>
        /// Reads the Specification child written by ToXml; the reader is left on its end tag.
        /// </summary>
        public virtual void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_SPEC || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("AnswerSpecification.FromXml: Couldn't find tag (Specification), read " + reader.Name);
            }
            RatingCorrectMade = int.Parse(reader.GetAttribute("ratingCorrectMade"), SerializeOptions.s_SerializeCulture);
            RatingCorrectNotMade = int.Parse(reader.GetAttribute("ratingCorrectNotMade"), SerializeOptions.s_SerializeCulture);
            if (reader.IsEmptyElement)
            {
                return;
            }
            reader.Read();
            while (!(reader.Name == XML_TAG_SPEC && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    Answer = AnswerFromXml(reader, options);
                }
                reader.Read();
            }
        }

        public virtual void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_SPEC);
            writer.WriteAttributeString("ratingCorrectMade", RatingCorrectMade.ToString(SerializeOptions.s_SerializeCulture));
            writer.WriteAttributeString("ratingCorrectNotMade", RatingCorrectNotMade.ToString(SerializeOptions.s_SerializeCulture));
            if (Answer != null)
            {
                Answer.ToXml(writer, options);
            }
            writer.WriteFullEndElement();
        }

        /// <summary>
        /// Reads the answer the reader stands on with the class its tag names.
        /// </summary>
        public static Answer AnswerFromXml(XmlReader reader, SerializeOptions options)
        {
            switch (reader.Name)
            {
                case "AnswerChoice":
                    return AnswerChoice.NewFromXml(reader, options);
                case "AnswerHotspot":
                    return AnswerHotspot.NewFromXml(reader, options);
                case "AnswerValueText":
                    return AnswerValueText.NewFromXml(reader, options);
                case "AnswerValueNumber":
                    return AnswerValueNumber.NewFromXml(reader, options);
                case "AnswerValueDate":
                    return AnswerValueDate.NewFromXml(reader, options);
                case "AnswerMapping":
                    return AnswerMapping.NewFromXml(reader, options);
                default:
                    throw new ArgumentException("AnswerSpecification.AnswerFromXml: unknown answer (" + reader.Name + ")");
            }
        }

        /// <summary>
        /// Reads the specification the reader stands on with the class its tag names; the reader
        /// is left on its end tag.
        /// </summary>
        public static AnswerSpecification NewFromXml(XmlReader reader, SerializeOptions options)
        {
            switch (reader.Name)
            {
                case "AnswerChoiceSpecification":
                    return AnswerChoiceSpecification.NewFromXml(reader, options);
                case "AnswerValueSpecification":
                    return AnswerValueSpecification.NewFromXml(reader, options);
                case "AnswerOpenSpecification":
                    return AnswerOpenSpecification.NewFromXml(reader, options);
                case "AnswerHotspotSpecification":
                    return AnswerHotspotSpecification.NewFromXml(reader, options);
                default:
                    throw new ArgumentException("AnswerSpecification.NewFromXml: unknown specification (" + reader.Name + ")");
            }
        }
    }
}
