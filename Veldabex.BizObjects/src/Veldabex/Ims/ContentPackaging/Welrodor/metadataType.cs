/*
 * Metadata of a Welrodor manifest or item, holding a single record element.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    public class metadataType
    {
        [XmlElement("record")]
        public Veldabex.Ims.Metadata.Welrodor.recordType record;
    }
}
