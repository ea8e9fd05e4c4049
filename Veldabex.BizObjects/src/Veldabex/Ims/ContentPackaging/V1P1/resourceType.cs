/*
 * One resource of a manifest for XmlSerializer: its identifier, type and href attributes plus
 * metadata. The scormtype attribute is read from the ADL content-packaging namespace.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.ContentPackaging)]
    public class resourceType
    {
        [XmlElement("metadata")]
        public metadataType metadata;

        [XmlAttribute("identifier")]
        public string identifier;

        [XmlAttribute("type")]
        public string type;

        [XmlAttribute("href")]
        public string href;

        [XmlAttribute("scormtype", Namespace = ImsNamespaces.AdlContentPackaging)]
        public string scormtype;
    }
}
