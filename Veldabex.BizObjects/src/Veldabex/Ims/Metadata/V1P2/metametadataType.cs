/*
 * Binds the LOM 1.2 metametadata part. catalogentry, contribute and metadatascheme may repeat,
 * each occurrence becoming one array entry, while identifier and language are single texts.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class metametadataType
    {
        [XmlElement("identifier")]
        public string identifier;

        [XmlElement("catalogentry")]
        public catalogentryType[] catalogentry;

        [XmlElement("contribute")]
        public contributeType[] contribute;

        [XmlElement("metadatascheme")]
        public string[] metadatascheme;

        [XmlElement("language")]
        public string language;
    }
}
