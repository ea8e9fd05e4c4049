/*
 * Binds metametadata with no XML namespace; unlike the metadata 1.1 and LOM 1.2 classes,
 * metadatascheme here is a single string, not an array.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class metametadataType
    {
        [XmlElement("identifier")]
        public string identifier;

        [XmlElement("catalogentry")]
        public catalogentryType[] catalogentry;

        [XmlElement("contribute")]
        public contributeType[] contribute;

        [XmlElement("metadatascheme")]
        public string metadatascheme;

        [XmlElement("language")]
        public string language;
    }
}
