/*
 * Reads every resource child element into one array entry, with no wrapper element around them.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.Welrodor
{
    [Serializable]
    public class resourcesType
    {
        [XmlElement("resource")]
        public resourceType[] resource;
    }
}
