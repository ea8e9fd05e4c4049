/*
 * Binds the LOM 1.2 rights part: a description wrapper whose langstring children fill the array.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class rightsType
    {
        [XmlArray("description")]
        [XmlArrayItem("langstring")]
        public langstringType[] description;
    }
}
