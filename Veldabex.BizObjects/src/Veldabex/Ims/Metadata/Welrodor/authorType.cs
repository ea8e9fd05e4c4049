using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    /// <summary>An element that holds plain text.</summary>
    [Serializable]
    public class authorType
    {
        [XmlText]
        public string Value;
    }
}
