/*
 * Item of a Welrodor manifest for XmlSerializer. It nests like the V1P1 item but has fewer fields
 * and declares no namespace.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    public class itemType
    {
        [XmlElement("title")]
        public string title;

        [XmlElement("item")]
        public itemType[] item;

        [XmlElement("metadata")]
        public metadataType metadata;

        [XmlAttribute("identifier")]
        public string identifier;

        [XmlAttribute("identifierref")]
        public string identifierref;

        /// <summary>
        /// Kept as a string, so the attribute's text is read as written rather than parsed to bool.
        /// </summary>
        [XmlAttribute("isvisible")]
        public string isvisible;
    }
}
