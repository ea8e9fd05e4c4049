/*
 * Root of a V1P1 manifest for XmlSerializer: a manifest element in the content-packaging namespace
 * that holds metadata, organizations and resources.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.ContentPackaging)]
    [XmlRoot("manifest", Namespace = ImsNamespaces.ContentPackaging, IsNullable = false)]
    public class manifestType
    {
        [XmlElement("metadata")]
        public metadataType metadata;

        /// <summary>
        /// Each repeated element, with no wrapper, becomes one array entry, and the array stays
        /// null when none appear.
        /// </summary>
        [XmlElement("organizations")]
        public organizationsType[] organizations;

        [XmlElement("resources")]
        public resourcesType[] resources;

        [XmlAttribute("identifier")]
        public string identifier;

        [XmlAttribute("version")]
        public string version;
    }
}
