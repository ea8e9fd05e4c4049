/*
 * Binds the educational part of LOM 1.2 metadata. difficulty is a vocabulary value,
 * typicallearningtime reuses dateType so its duration arrives as datetime text, and
 * learningresourcetype and intendedenduserrole repeat with one array entry per element.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class educationalType
    {
        [XmlElement("difficulty")]
        public vocabularyType difficulty;

        [XmlElement("typicallearningtime")]
        public dateType typicallearningtime;

        [XmlElement("learningresourcetype")]
        public learningresourcetypeType[] learningresourcetype;

        [XmlElement("intendedenduserrole")]
        public intendedenduserroleType[] intendedenduserrole;
    }
}
