using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    /// <summary>An element that holds its text in several languages.</summary>
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class langstringsType
    {
        [XmlElement("langstring")]
        public langstringType[] langstring;
    }
}
