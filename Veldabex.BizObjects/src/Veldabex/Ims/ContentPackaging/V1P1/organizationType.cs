/*
 * One organization for XmlSerializer: a titled tree of items, whose top-level entries are the item
 * elements directly below it.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.ContentPackaging)]
    public class organizationType
    {
        [XmlElement("title")]
        public string title;

        [XmlElement("item")]
        public itemType[] item;

        [XmlElement("metadata")]
        public metadataType metadata;

        [XmlAttribute("identifier")]
        public string identifier;
    }
}
