/*
 * Binds the root of a metadata 1.1 record, one field per part; ImsImport_v1p1.ImportMetadata picks
 * this type when the root is a record element in the Metadata1p1 namespace.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class recordType
    {
        [XmlElement("general")]
        public generalType general;

        [XmlElement("lifecycle")]
        public lifecycleType lifecycle;

        [XmlElement("metametadata")]
        public metametadataType metametadata;

        [XmlElement("educational")]
        public educationalType educational;

        [XmlElement("rights")]
        public rightsType rights;
    }
}
