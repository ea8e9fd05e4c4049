/*
 * Binds the general part of a record with no XML namespace. Next to the fields the metadata 1.1
 * general part has, it carries difficulty, intendedenduserrole, author, version and
 * typicallearningtime as plain-text elements and date as a single langstring, all directly under
 * general.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class generalType
    {
        [XmlElement("identifier")]
        public string identifier;

        [XmlElement("title")]
        public descriptionType title;

        [XmlElement("catalogentry")]
        public catalogentryType[] catalogentry;

        [XmlElement("language")]
        public string[] language;

        [XmlElement("description")]
        public descriptionType[] description;

        [XmlElement("keywords")]
        public keywordsType[] keywords;

        [XmlElement("coverage")]
        public coverageType[] coverage;

        [XmlArray("structure")]
        [XmlArrayItem("langstring")]
        public langstringType[] structure;

        [XmlElement("aggregationlevel")]
        public string aggregationlevel;

        [XmlElement("difficulty")]
        public difficultyType difficulty;

        [XmlElement("intendedenduserrole")]
        public intendedenduserroleType intendedenduserrole;

        [XmlElement("author")]
        public authorType author;

        /// <summary>
        /// version and typicallearningtime reuse authorType, so only their text is kept.
        /// </summary>
        [XmlElement("version")]
        public authorType version;

        [XmlElement("typicallearningtime")]
        public authorType typicallearningtime;

        /// <summary>
        /// date reuses keywordsType, so it reads one langstring child.
        /// </summary>
        [XmlElement("date")]
        public keywordsType date;
    }
}
