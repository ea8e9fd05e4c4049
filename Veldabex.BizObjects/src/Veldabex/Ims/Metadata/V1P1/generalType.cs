/*
 * Binds the general part of a metadata 1.1 record. title is one langstrings element holding
 * several languages, while catalogentry, description, keywords and coverage may repeat, each
 * occurrence becoming one array entry; language keeps every language element as a string.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class generalType
    {
        [XmlElement("identifier")]
        public string identifier;

        [XmlElement("title")]
        public langstringsType title;

        [XmlElement("catalogentry")]
        public catalogentryType[] catalogentry;

        [XmlElement("language")]
        public string[] language;

        [XmlElement("description")]
        public langstringsType[] description;

        [XmlElement("keywords")]
        public keywordsType[] keywords;

        [XmlElement("coverage")]
        public coverageType[] coverage;

        /// <summary>
        /// Unlike title, structure is a wrapper element: its langstring children become the array
        /// entries.
        /// </summary>
        [XmlArray("structure")]
        [XmlArrayItem("langstring")]
        public langstringType[] structure;

        [XmlElement("aggregationlevel")]
        public string aggregationlevel;
    }
}
