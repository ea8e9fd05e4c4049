/*
 * Binds the LOM 1.2 lifecycle: version as a wrapper of langstrings, status as a vocabulary value,
 * and each contribute child as one array entry.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class lifecycleType
    {
        [XmlArray("version")]
        [XmlArrayItem("langstring")]
        public langstringType[] version;

        [XmlElement("status")]
        public vocabularyType status;

        [XmlElement("contribute")]
        public contributeType[] contribute;
    }
}
