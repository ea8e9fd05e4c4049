using System;
using System.Collections.Generic;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A part where the learner picks among answer parts (AnswerChoice answers, judged by
    /// AnswerChoiceSpecifications).
    /// </summary>
    [Serializable]
    public class QuestionPartChoice : QuestionPart
    {
        private const string XML_TAG_ROOT = "QuestionPartChoice";
        private const string XML_TAG_ANSWERPARTS = "AnswerParts";

        private List<AnswerPartChoice> _answerParts = new List<AnswerPartChoice>();

        private QuestionPartChoice()
        {
        }

        protected QuestionPartChoice(QuestionPartChoice that) : base(that)
        {
            foreach (AnswerPartChoice part in that._answerParts)
            {
                _answerParts.Add((AnswerPartChoice)part.Clone());
            }
        }

        public static QuestionPartChoice New()
        {
            return new QuestionPartChoice();
        }

        public static QuestionPartChoice NewFromXml(XmlReader reader, SerializeOptions options)
        {
            QuestionPartChoice result = new QuestionPartChoice();
            result.FromXml(reader, options);
            return result;
        }

        public List<AnswerPartChoice> AnswerParts
        {
            get { return _answerParts; }
        }

        public override void FillListOfMultilingualBinaries(List<MultilingualBinary> list)
        {
            base.FillListOfMultilingualBinaries(list);
            foreach (AnswerPartChoice part in _answerParts)
            {
                part.FillListOfMultilingualBinaries(list);
            }
        }

        public override void FromXml(XmlReader reader, SerializeOptions options)
        {
            reader.MoveToContent();
            if (reader.Name != XML_TAG_ROOT || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("QuestionPartChoice.FromXml: Couldn't find root tag (QuestionPartChoice), read " + reader.Name);
            }
            ReadPart(reader, options, XML_TAG_ROOT, child =>
            {
                if (child.Name == XML_TAG_ANSWERPARTS && !child.IsEmptyElement)
                {
                    child.Read();
                    while (!(child.Name == XML_TAG_ANSWERPARTS && child.NodeType == XmlNodeType.EndElement))
                    {
                        if (child.NodeType == XmlNodeType.Element)
                        {
                            _answerParts.Add((AnswerPartChoice)QuestionElement.NewFromXml(child, options));
                        }
                        child.Read();
                    }
                }
            });
        }

        public override void ToXml(XmlWriter writer, SerializeOptions options)
        {
            writer.WriteStartElement(XML_TAG_ROOT);
            WritePart(writer, options);
            writer.WriteStartElement(XML_TAG_ANSWERPARTS);
            foreach (AnswerPartChoice part in _answerParts)
            {
                part.ToXml(writer, options);
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public override object Clone()
        {
            return new QuestionPartChoice(this);
        }
    }
}
