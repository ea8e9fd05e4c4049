/*
 * Binds a catalog entry in the metadata 1.1 namespace: the catalogue text, and an entry wrapper
 * element whose langstring children fill the array.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class catalogentryType
    {
        [XmlElement("catalogue")]
        public string catalogue;

        [XmlArray("entry")]
        [XmlArrayItem("langstring")]
        public langstringType[] entry;
    }
}
