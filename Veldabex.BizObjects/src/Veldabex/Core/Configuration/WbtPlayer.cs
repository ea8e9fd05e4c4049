using System.Xml.Serialization;

namespace Veldabex.Core.Configuration
{
    /// <summary>
    /// One WBT web player: where it starts and how its window opens.
    /// </summary>
    public class WbtPlayer
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>Start address; "~" stands for the application path, %hostname% for the request's host.</summary>
        [XmlAttribute("url")]
        public string Url { get; set; }

        /// <summary>Language passed to the player; 0 passes none.</summary>
        [XmlAttribute("languageId")]
        public int LanguageId { get; set; }

        [XmlAttribute("isDefault")]
        public bool IsDefault { get; set; }

        /// <summary>Window options, with {0} for the width and {1} for the height.</summary>
        [XmlAttribute("startOptions")]
        public string StartOptions { get; set; }

        [XmlAttribute("width")]
        public int Width { get; set; }

        [XmlAttribute("height")]
        public int Height { get; set; }
    }
}
