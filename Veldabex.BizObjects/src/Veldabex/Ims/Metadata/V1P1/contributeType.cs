/*
 * Binds one metadata 1.1 contribution: a single role, each centity child as one array entry, and
 * an optional date.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class contributeType
    {
        [XmlElement("role")]
        public roleType role;

        [XmlElement("centity")]
        public centityType[] centity;

        [XmlElement("date")]
        public dateType date;
    }
}
