using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    /// <summary>An element that holds its text in several languages.</summary>
    [Serializable]
    public class descriptionType
    {
        [XmlElement("langstring")]
        public langstringType[] langstring;
    }
}
