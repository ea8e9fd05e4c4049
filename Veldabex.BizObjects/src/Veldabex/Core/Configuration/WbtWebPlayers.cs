using System.Collections.Generic;
using System.Xml.Serialization;

namespace Veldabex.Core.Configuration
{
    /// <summary>
    /// Root of the WBT web player configuration file.
    /// </summary>
    [XmlRoot("WbtWebPlayers")]
    public class WbtWebPlayers
    {
        [XmlElement("AllWbtPlayers")]
        public AllWbtPlayers AllWbtPlayers { get; set; }

        [XmlArray("Players")]
        [XmlArrayItem("WbtPlayer")]
        public List<WbtPlayer> Players { get; set; } = new List<WbtPlayer>();
    }
}
