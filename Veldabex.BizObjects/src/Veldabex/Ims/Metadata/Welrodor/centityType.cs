/*
 * Keeps a centity's vcard element as raw text.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class centityType
    {
        [XmlElement("vcard")]
        public string vcard;
    }
}
