/*
 * Binds the lifecycle part of a metadata 1.1 record: version and status are wrapper elements whose
 * langstring children fill the arrays, and each contribute child adds one entry.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class lifecycleType
    {
        [XmlArray("version")]
        [XmlArrayItem("langstring")]
        public langstringType[] version;

        [XmlArray("status")]
        [XmlArrayItem("langstring")]
        public langstringType[] status;

        [XmlElement("contribute")]
        public contributeType[] contribute;
    }
}
