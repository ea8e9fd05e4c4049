/*
 * Reads each langstring child of coverage into one array entry.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class coverageType
    {
        [XmlElement("langstring")]
        public langstringType[] langstring;
    }
}
