/*
 * Binds a record root with only its general, lifecycle and metametadata parts; other parts have no
 * field to go to.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class recordType
    {
        [XmlElement("general")]
        public generalType general;

        [XmlElement("lifecycle")]
        public lifecycleType lifecycle;

        [XmlElement("metametadata")]
        public metametadataType metametadata;
    }
}
