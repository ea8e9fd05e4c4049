/*
 * Binds a lifecycle: version and status wrappers whose langstring children fill the arrays, and
 * each contribute child as one entry.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class lifecycleType
    {
        [XmlArray("version")]
        [XmlArrayItem("langstring")]
        public langstringType[] version;

        [XmlArray("status")]
        [XmlArrayItem("langstring")]
        public langstringType[] status;

        [XmlElement("contribute")]
        public contributeType[] contribute;
    }
}
