/*
 * Binds a date whose datetime stays unparsed text, plus a description in several languages.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class dateType
    {
        [XmlElement("datetime")]
        public string datetime;

        [XmlElement("description")]
        public descriptionType description;
    }
}
