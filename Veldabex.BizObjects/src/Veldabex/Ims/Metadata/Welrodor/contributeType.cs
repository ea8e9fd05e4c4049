/*
 * Binds one contribution: its role as a single langstring, each centity as one array entry, and a
 * date.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class contributeType
    {
        [XmlElement("role")]
        public keywordsType role;

        [XmlElement("centity")]
        public centityType[] centity;

        [XmlElement("date")]
        public dateType date;
    }
}
