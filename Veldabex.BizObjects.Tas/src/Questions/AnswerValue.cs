using System;
using System.Xml;

namespace Veldabex.BizObjects.Tas.Questions
{
    /// <summary>
    /// A value the learner enters (text, number or date); number and date answers hold a range,
    /// equal bounds for a single value.
    /// </summary>
    [Serializable]
    public abstract class AnswerValue : Answer
    {
        protected AnswerValue()
        {
        }

        protected AnswerValue(AnswerValue that) : base(that)
        {
        }

        protected static void ReadRoot(XmlReader reader, string rootTag)
        {
            reader.MoveToContent();
            if (reader.Name != rootTag || reader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException(rootTag + ".FromXml: Couldn't find root tag (" + rootTag + "), read " + reader.Name);
            }
        }
    }
}
