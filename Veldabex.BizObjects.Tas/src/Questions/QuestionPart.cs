using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// The part of a question that takes the learner's answers and judges them against its
    /// answer specifications.
    /// </summary>
    [Serializable]
    public abstract class QuestionPart : RichElement
    {
        private const string XML_TAG_SPECIFICATIONS = "AnswerSpecifications";
        private const string XML_TAG_ANSWERS = "Answers";

        private List<Answer> _answers = new List<Answer>();
        private List<AnswerSpecification> _answerSpecifications = new List<AnswerSpecification>();
        private List<Answer> _correct = new List<Answer>();
        private List<Answer> _incorrect = new List<Answer>();
        private List<AnswerSpecification> _correctSpecNotMade = new List<AnswerSpecification>();

        /// <summary>
        /// How many answers the learner may give (1 for a single choice).
        /// </summary>
        public int SelectableAnswers = 1;

        protected QuestionPart()
        {
        }

        protected QuestionPart(QuestionPart that) : base(that)
        {
            foreach (Answer answer in that._answers)
            {
                _answers.Add((Answer)answer.Clone());
            }
            foreach (AnswerSpecification spec in that._answerSpecifications)
            {
                _answerSpecifications.Add((AnswerSpecification)spec.Clone());
            }
            SelectableAnswers = that.SelectableAnswers;
        }

        /// <summary>
        /// The question this part belongs to; not written to XML, the question sets it.
        /// </summary>
        [NonSerialized]
        private Question _question;
        public Question Question
        {
            get { return _question; }
            set
            {
                _question = value;
                LinkAnswerParts();
            }
        }

        /// <summary>
        /// Links the part's answer parts back to it; called when the part joins its question.
        /// </summary>
        protected virtual void LinkAnswerParts()
        {
        }

        public List<Answer> Answers
        {
            get { return _answers; }
        }

        public List<AnswerSpecification> AnswerSpecifications
        {
            get { return _answerSpecifications; }
        }

        /// <summary>
        /// The answers judged correct by the last Evaluate.
        /// </summary>
        public List<Answer> Correct
        {
            get { return _correct; }
        }

        /// <summary>
        /// The answers judged wrong by the last Evaluate.
        /// </summary>
        public List<Answer> Incorrect
        {
            get { return _incorrect; }
        }

        /// <summary>
        /// The required specifications that no answer met at the last Evaluate.
        /// </summary>
        public List<AnswerSpecification> CorrectSpecNotMade
        {
            get { return _correctSpecNotMade; }
        }

        /// <summary>
        /// Sorts the answers into correct and wrong ones: an answer is correct when a
        /// specification judges it correct and none judges it wrong. Required specifications
        /// that no answer met are collected too.
        /// </summary>
        public virtual void Evaluate()
        {
            _correct.Clear();
            _incorrect.Clear();
            _correctSpecNotMade.Clear();
            foreach (Answer answer in _answers)
            {
                bool correct = false;
                bool incorrect = false;
                foreach (AnswerSpecification spec in _answerSpecifications)
                {
                    correct |= spec.IsCorrectAnswer(answer);
                    incorrect |= spec.IsIncorrectAnswer(answer);
                }
                if (correct && !incorrect)
                {
                    _correct.Add(answer);
                }
                else
                {
                    _incorrect.Add(answer);
                }
            }
            foreach (AnswerSpecification spec in _answerSpecifications)
            {
                if (spec.IsRequired && !IsMet(spec))
                {
                    _correctSpecNotMade.Add(spec);
                }
            }
        }

        private bool IsMet(AnswerSpecification spec)
        {
            foreach (Answer answer in _answers)
            {
                if (spec.IsCorrectAnswer(answer))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Correct when the last Evaluate found no wrong answer and no required answer missing.
        /// </summary>
        public virtual bool IsAnsweredCorrectly()
        {
            return _incorrect.Count == 0 && _correctSpecNotMade.Count == 0;
        }

        /// <summary>
        /// Points: RatingCorrectMade for each required specification met, RatingCorrectNotMade
        /// for each other specification whose answer was rightly not given.
        /// </summary>
        public virtual int GetScoring()
        {
            int scoring = 0;
            foreach (AnswerSpecification spec in _answerSpecifications)
            {
                if (spec.IsRequired)
                {
                    if (IsMet(spec))
                    {
                        scoring += spec.RatingCorrectMade;
                    }
                }
                else
                {
                    bool given = false;
                    foreach (Answer answer in _answers)
                    {
                        given |= spec.IsIncorrectAnswer(answer);
                    }
                    if (!given)
                    {
                        scoring += spec.RatingCorrectNotMade;
                    }
                }
            }
            return scoring;
        }

        public virtual int GetScoringMax()
        {
            int scoring = 0;
            foreach (AnswerSpecification spec in _answerSpecifications)
            {
                scoring += spec.IsRequired ? spec.RatingCorrectMade : spec.RatingCorrectNotMade;
            }
            return scoring;
        }

        /// <summary>
        /// Shuffles the places of the elements that match among the layoutable elements, in the
        /// same way for the same seed; a seed of 0 keeps their order.
        /// </summary>
        protected void ShuffleElements(int seed, Predicate<LayoutableElement> match)
        {
            if (seed == 0)
            {
                return;
            }
            List<int> places = new List<int>();
            for (int i = 0; i < LayoutableElements.Count; i++)
            {
                if (match(LayoutableElements[i]))
                {
                    places.Add(i);
                }
            }
            Random random = new Random(seed);
            for (int i = places.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                LayoutableElement element = LayoutableElements[places[i]];
                LayoutableElements[places[i]] = LayoutableElements[places[j]];
                LayoutableElements[places[j]] = element;
            }
        }

        /// <summary>
        /// Reads the part's children up to the end tag rootTag; the reader must stand behind the
        /// root start tag.
        /// </summary>
        protected void ReadPart(XmlReader reader, SerializeOptions options, string rootTag, Action<XmlReader> readChild)
        {
            SelectableAnswers = int.Parse(reader.GetAttribute("selectableAnswers") ?? "1", SerializeOptions.s_SerializeCulture);
            reader.Read();
            ReadChildren(reader, options, rootTag, child =>
            {
                if (child.Name == XML_TAG_SPECIFICATIONS && !child.IsEmptyElement)
                {
                    child.Read();
                    while (!(child.Name == XML_TAG_SPECIFICATIONS && child.NodeType == XmlNodeType.EndElement))
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            _answerSpecifications.Add(AnswerSpecification.NewFromXml(child, options));
                        }
                        child.Read();
                    }
                }
                else if (child.Name == XML_TAG_ANSWERS && !child.IsEmptyElement)
                {
                    child.Read();
                    while (!(child.Name == XML_TAG_ANSWERS && child.NodeType == XmlNodeType.EndElement))
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            _answers.Add(AnswerSpecification.AnswerFromXml(child, options));
                        }
                        child.Read();
                    }
                }
                else if (readChild != null)
                {
                    readChild(child);
                }
            });
        }

        /// <summary>
        /// Writes the part's attributes and children inside the root tag the subclass opened.
        /// </summary>
        protected void WritePart(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteAttributeString("selectableAnswers", SelectableAnswers.ToString(SerializeOptions.s_SerializeCulture));
            WriteChildren(writer, options);
            if (options.CorrectnessInformation)
            {
                writer.WriteStartElement(XML_TAG_SPECIFICATIONS);
                foreach (AnswerSpecification spec in _answerSpecifications)
                {
                    spec.ToXml(writer, options);
                }
                writer.WriteEndElement();
            }
            writer.WriteStartElement(XML_TAG_ANSWERS);
            foreach (Answer answer in _answers)
            {
                answer.ToXml(writer, options);
            }
            writer.WriteEndElement();
        }
    }
}
