/*
 * Maps one item of an IMS content-packaging organization for XmlSerializer. Items nest through the
 * item field, so an organization's whole tree is read recursively. Elements default to the
 * content-packaging namespace, while the SCORM timing and scoring elements and the trackable
 * attributes are taken from other namespaces.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.ContentPackaging.V1P1
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.ContentPackaging)]
    public class itemType
    {
        [XmlElement("title")]
        public string title;

        [XmlElement("item")]
        public itemType[] item;

        [XmlElement("metadata")]
        public metadataType metadata;

        /// <summary>
        /// This and the next four elements are read from the ADL content-packaging namespace, not
        /// from the type's own namespace.
        /// </summary>
        [XmlElement("prerequisites", Namespace = ImsNamespaces.AdlContentPackaging)]
        public prerequisitesType prerequisites;

        [XmlElement("maxtimeallowed", Namespace = ImsNamespaces.AdlContentPackaging)]
        public string maxtimeallowed;

        [XmlElement("timelimitaction", Namespace = ImsNamespaces.AdlContentPackaging)]
        public string timelimitaction;

        [XmlElement("datafromlms", Namespace = ImsNamespaces.AdlContentPackaging)]
        public string datafromlms;

        [XmlElement("masteryscore", Namespace = ImsNamespaces.AdlContentPackaging)]
        public string masteryscore;

        [XmlAttribute("identifier")]
        public string identifier;

        [XmlAttribute("identifierref")]
        public string identifierref;

        /// <summary>
        /// Works together with isvisibleSpecified: XmlSerializer sets that flag when the attribute
        /// is present and writes isvisible only when the flag is true.
        /// </summary>
        [XmlAttribute("isvisible")]
        public bool isvisible;

        [XmlIgnore]
        public bool isvisibleSpecified;

        [XmlAttribute("parameters")]
        public string parameters;

        /// <summary>
        /// Three fields share the local name trackable, one for each namespace, and each stays null
        /// when its attribute is absent.
        /// </summary>
        [XmlAttribute("trackable", Namespace = ImsNamespaces.InsV1)]
        public string trackable_v1;

        [XmlAttribute("trackable", Namespace = ImsNamespaces.InsV2)]
        public string trackable_v2;

        [XmlAttribute("trackable", Namespace = ImsNamespaces.InsV3)]
        public string trackable_WELRODOR_IDD;
    }
}
