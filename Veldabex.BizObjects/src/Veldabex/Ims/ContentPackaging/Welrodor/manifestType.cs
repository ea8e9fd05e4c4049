/*
 * Root of a Welrodor manifest: a manifest element whose XmlRoot names no namespace, holding
 * metadata, organizations, resources and an identifier.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    [XmlRoot("manifest", IsNullable = false)]
    public class manifestType
    {
        [XmlElement("metadata")]
        public metadataType metadata;

        [XmlElement("organizations")]
        public organizationsType[] organizations;

        [XmlElement("resources")]
        public resourcesType[] resources;

        [XmlAttribute("identifier")]
        public string identifier;
    }
}
