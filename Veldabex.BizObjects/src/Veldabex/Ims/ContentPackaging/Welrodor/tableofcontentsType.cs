/*
 * Binds a table of contents: its title text, each item child as one array entry, and its
 * identifier attribute.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    public class tableofcontentsType
    {
        [XmlElement("title")]
        public string title;

        [XmlElement("item")]
        public itemType[] item;

        [XmlAttribute("identifier")]
        public string identifier;
    }
}
