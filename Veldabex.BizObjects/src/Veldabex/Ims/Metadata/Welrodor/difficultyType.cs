/*
 * Keeps the text of a difficulty element as it stands.
 */
using System;
using System.Xml.Serialization;

namespace Veldabex.Ims.Metadata.Welrodor
{
    [Serializable]
    public class difficultyType
    {
        [XmlText]
        public string Value;
    }
}
