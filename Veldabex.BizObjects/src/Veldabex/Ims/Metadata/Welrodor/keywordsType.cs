using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    /// <summary>An element that holds its text in one language.</summary>
    [Serializable]
    public class keywordsType
    {
        [XmlElement("langstring")]
        public langstringType langstring;
    }
}
