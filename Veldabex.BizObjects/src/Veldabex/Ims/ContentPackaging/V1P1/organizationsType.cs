/*
 * Groups a manifest's organization elements together with their default attribute, which is kept
 * as text.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.ContentPackaging)]
    public class organizationsType
    {
        [XmlElement("organization")]
        public organizationType[] organization;

        /// <summary>
        /// The @ prefix lets the C# keyword default name this field.
        /// </summary>
        [XmlAttribute("default")]
        public string @default;
    }
}
