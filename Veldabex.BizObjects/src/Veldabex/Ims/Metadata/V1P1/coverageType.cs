/*
 * Reads each langstring child of a metadata 1.1 coverage element into one array entry.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class coverageType
    {
        [XmlElement("langstring")]
        public langstringType[] langstring;
    }
}
