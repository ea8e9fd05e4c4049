/*
 * Binds the educational part of a metadata 1.1 record: difficulty as plain text, the typical
 * learning time, and each learningresourcetype child as one array entry.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p1)]
    public class educationalType
    {
        [XmlElement("difficulty")]
        public string difficulty;

        [XmlElement("typicallearningtime")]
        public typicallearningtimeType typicallearningtime;

        [XmlElement("learningresourcetype")]
        public learningresourcetypeType[] learningresourcetype;
    }
}
