/*
 * Keeps the text of one catalog entry element as it stands.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class entryType
    {
        [XmlText]
        public string Value;
    }
}
