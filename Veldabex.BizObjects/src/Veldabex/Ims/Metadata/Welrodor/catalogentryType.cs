/*
 * Binds a catalog entry with no XML namespace: the catalog name and each entry child as plain
 * text.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class catalogentryType
    {
        [XmlElement("catalog")]
        public string catalog;

        [XmlElement("entry")]
        public entryType[] entry;
    }
}
