/*
 * Binds the root of LOM 1.2 metadata, one field per part and each classification as an array
 * entry; ImsImport_v1p1.ImportMetadata reads a metadata file as this type whenever its root is not
 * a metadata 1.1 record.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class lomType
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

        [XmlElement("classification")]
        public classificationType[] classification;
    }
}
