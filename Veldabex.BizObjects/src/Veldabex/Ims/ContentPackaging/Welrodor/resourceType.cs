/*
 * Binds a resource element's identifier and href attributes as plain strings, with no XML
 * namespace on the type.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    public class resourceType
    {
        [XmlAttribute("identifier")]
        public string identifier;

        [XmlAttribute("href")]
        public string href;
    }
}
