/*
 * Binds one text and its xml:lang attribute in LOM 1.2; the explicit ILangString members let
 * callers read it like the other langstring classes.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.V1P2
{
    [Serializable]
    [XmlType(Namespace = ImsNamespaces.Metadata1p2)]
    public class langstringType : ILangString
    {
        [XmlAttribute("lang", Namespace = "http://www.w3.org/XML/1998/namespace")]
        public string lang;

        [XmlText]
        public string Value;

        string ILangString.Lang => lang;

        string ILangString.Text => Value;
    }
}
