using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    /// <summary>A value of a vocabulary: its source ("LOMv1.0") and the value, each as a langstring.</summary>
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class vocabularyType
    {
        [XmlElement("source")]
        public sourceValueType source;

        [XmlElement("value")]
        public sourceValueType value;
    }
}
