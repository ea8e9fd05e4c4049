/*
 * Binds the general part of LOM 1.2 metadata. title is a wrapper of langstrings, description,
 * keyword and coverage repeat as array entries, and structure and aggregationlevel are vocabulary
 * values with a source and a value.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class generalType
    {
        [XmlElement("identifier")]
        public string identifier;

        [XmlArray("title")]
        [XmlArrayItem("langstring")]
        public langstringType[] title;

        [XmlElement("catalogentry")]
        public catalogentryType[] catalogentry;

        [XmlElement("language")]
        public string[] language;

        [XmlElement("description")]
        public descriptionType[] description;

        [XmlElement("keyword")]
        public keywordType[] keyword;

        /// <summary>
        /// coverage reuses descriptionType, as both elements are lists of langstrings.
        /// </summary>
        [XmlElement("coverage")]
        public descriptionType[] coverage;

        [XmlElement("structure")]
        public vocabularyType structure;

        [XmlElement("aggregationlevel")]
        public vocabularyType aggregationlevel;
    }
}
