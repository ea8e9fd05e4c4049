/*
 * Keeps the text of an intendedenduserrole element as it stands.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class intendedenduserroleType
    {
        [XmlText]
        public string Value;
    }
}
