/*
 * Metadata of a manifest, organization, item or resource. The schema fields come from content
 * packaging, and record and lom come from two metadata namespaces.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.ContentPackaging)]
    public class metadataType
    {
        [XmlElement("schema")]
        public string schema;

        [XmlElement("schemaversion")]
        public string schemaversion;

        [XmlElement("location", Namespace = ImsNamespaces.AdlContentPackaging)]
        public string location;

        [XmlElement("record", Namespace = ImsNamespaces.Metadata1p1)]
        public Veldabex.Ims.Metadata.V1P1.recordType @record;

        [XmlElement("lom", Namespace = ImsNamespaces.Metadata1p2)]
        public Veldabex.Ims.Metadata.V1P2.lomType lom;

        /// <summary>
        /// Collects every child element that none of the fields above matches, so unknown metadata
        /// is not lost when read.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any;
    }
}
