/*
 * Collects each tableofcontents child element as one array entry; the class sets no XML namespace,
 * so it matches unqualified element names.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    public class organizationsType
    {
        [XmlElement("tableofcontents")]
        public tableofcontentsType[] tableofcontents;
    }
}
