using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    /// <summary>The SCORM prerequisites of an item: an expression over other items, in a scripting type.</summary>
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.AdlContentPackaging)]
    public class prerequisitesType
    {
        [XmlAttribute("type")]
        public string type;

        [XmlText]
        public string Value;
    }
}
