/*
 * Holds one question of a test session together with how the learner dealt with it, and moves it
 * to and from XML. ToXml writes the ids, positions, attempts, correctness, mark and state as
 * attributes, then a Notes element and, unless options say otherwise, the nested Question. FromXml
 * reads the same layout back, and NewFromXml runs it on a fresh instance made by the private
 * constructor. Clone copies the fields and puts a clone of the question in the copy.
 */
using System;
using System.Xml;
using Veldabex.BizObjects.Tas.Questions;

namespace Veldabex.BizObjects.Tas.Tests
{
    /// <summary>
    /// A question as asked in a test session: the question with the learner's answers, where it
    /// stands in its part, and how it was answered.
    /// </summary>
    [Serializable]
    public class TestSessionQuestion : IXmlSerializable, ICloneable
    {
        /// <summary>
        /// ToXml writes this tag, FromXml checks for it, and FromXml's read loop stops at its end
        /// tag.
        /// </summary>
        private const string XML_TAG_ROOT = "TestSessionQuestion";
        private const string XML_TAG_NOTES = "Notes";

        /// <summary>
        /// Stored as ints: existing values must not be renumbered.
        /// </summary>
        public enum QuestionState
        {
            NotSeen = 0,
            Seen = 1,
            Answered = 2
        }

        public Guid Id = Guid.Empty;
        public Question Question;
        public Guid TopicId = Guid.Empty;
        public Guid TestPartId = Guid.Empty;
        public Guid SubjectGroupId = Guid.Empty;
        public int? IndexWithinPart;
        public int? UnsortedQuestionIndexWithinPart;
        public int? Attempts;
        public bool? IsCorrectlyAnswered;
        public bool Marked;
        public string Notes = string.Empty;
        public QuestionState State = QuestionState.NotSeen;

        private TestSessionQuestion()
        {
        }

        /// <summary>
        /// The session question takes the question's id.
        /// </summary>
        public static TestSessionQuestion New(Question question)
        {
            return new TestSessionQuestion() { Question = question, Id = question != null ? question.Id : Guid.Empty };
        }

        public static TestSessionQuestion NewFromXml(XmlReader reader, SerializeOptions options)
        {
            TestSessionQuestion result = new TestSessionQuestion();
            result.FromXml(reader, options);
            return result;
        }

        public object Clone()
        {
            // MemberwiseClone copies the field values, so the copy would point at the same
            // Question object until the next line replaces it with Question.Clone().
            TestSessionQuestion result = (TestSessionQuestion)MemberwiseClone();
            if (Question != null)
            {
                result.Question = (Question)Question.Clone();
            }
            return result;
        }

        private static string Format(int? value)
        {
            // Null becomes an empty string, so the attribute is still written; ParseInt turns that
            // empty string back into null, while 3 goes to "3" and back to 3.
            return value.HasValue ? value.Value.ToString(SerializeOptions.s_SerializeCulture) : "";
        }

        private static int? ParseInt(string value)
        {
            // GetAttribute yields null for a missing attribute, so a missing attribute and an
            // empty one both give null.
            return string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value, SerializeOptions.s_SerializeCulture);
        }

        /// <summary>
        /// Leaves the reader on the end tag of the session question (or on it when it is empty).
        /// </summary>
        public void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("TestSessionQuestion.FromXml: Couldn't find root tag (TestSessionQuestion), read " + reader.Name);
            }
            // The Guid constructor throws on a null string, so these four ids, marked and state
            // must be present; the nullable attributes may be missing or empty.
            Id = new Guid(reader.GetAttribute("id"));
            TopicId = new Guid(reader.GetAttribute("topicId"));
            TestPartId = new Guid(reader.GetAttribute("testPartId"));
            SubjectGroupId = new Guid(reader.GetAttribute("subjectGroupId"));
            IndexWithinPart = ParseInt(reader.GetAttribute("indexWithinPart"));
            UnsortedQuestionIndexWithinPart = ParseInt(reader.GetAttribute("unsortedIndexWithinPart"));
            Attempts = ParseInt(reader.GetAttribute("attempts"));
            string att = reader.GetAttribute("isCorrectlyAnswered");
            // bool.Parse accepts the "True"/"False" that bool.ToString writes in ToXml.
            IsCorrectlyAnswered = string.IsNullOrEmpty(att) ? (bool?)null : bool.Parse(att);
            Marked = bool.Parse(reader.GetAttribute("marked"));
            // The state is stored and parsed by its name, not by its number.
            State = (QuestionState)Enum.Parse(typeof(QuestionState), reader.GetAttribute("state"));
            // A self-closing root has no Notes or Question, so both keep their current values and
            // the reader stays on the start tag.
            if (reader.IsEmptyElement)
            {
                return;
            }
            // Steps past the root's start tag, then visits nodes until the root's end tag;
            // elements other than Notes and Question are passed over.
            reader.Read();
            while (!(reader.Name == XML_TAG_ROOT && reader.NodeType == XmlNodeType.EndElement))
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == XML_TAG_NOTES)
                    {
                        // ReadString leaves the reader on the end tag of Notes, which the Read at
                        // the loop's end then passes.
                        Notes = reader.IsEmptyElement ? string.Empty : reader.ReadString();
                    }
                    else if (reader.Name == "Question")
                    {
                        Question = (Question)QuestionElement.NewFromXml(reader, options);
                    }
                }
                reader.Read();
            }
        }

        /// <summary>
        /// The question is written unless WithoutContent is set.
        /// </summary>
        public void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            writer.WriteAttributeString("id", Id.ToString());
            writer.WriteAttributeString("topicId", TopicId.ToString());
            writer.WriteAttributeString("testPartId", TestPartId.ToString());
            writer.WriteAttributeString("subjectGroupId", SubjectGroupId.ToString());
            writer.WriteAttributeString("indexWithinPart", Format(IndexWithinPart));
            writer.WriteAttributeString("unsortedIndexWithinPart", Format(UnsortedQuestionIndexWithinPart));
            writer.WriteAttributeString("attempts", Format(Attempts));
            writer.WriteAttributeString("isCorrectlyAnswered", IsCorrectlyAnswered.HasValue ? IsCorrectlyAnswered.Value.ToString() : "");
            writer.WriteAttributeString("marked", Marked.ToString());
            writer.WriteAttributeString("state", State.ToString());
            // Notes is always written, even when empty, and is read back as an empty string.
            writer.WriteElementString(XML_TAG_NOTES, Notes ?? string.Empty);
            // With WithoutContent the Question element is left out, so a session question read
            // back from that XML keeps a null Question.
            if (Question != null && !options.WithoutContent)
            {
                Question.ToXml(writer, options);
            }
            // Writes an explicit end tag rather than closing the element short.
            writer.WriteFullEndElement();
        }
    }
}
