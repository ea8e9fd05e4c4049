#region "Using clauses"

using System;
using System.Configuration;
using System.IO;
using System.Xml.Serialization;

using Veldabex.Core.Configuration;

#endregion

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Provides WbtPlayers configurations.
    /// </summary>
    public class WbtWebPlayerXmlConfigProvider : IWbtWebPlayerConfig
    {
        /// <summary>
        /// Reads player configuration from an XML file and reloads it after a set age.
        /// </summary>
        private readonly string _xmlFileName;
        private readonly int _reloadConfigSeconds;
        private readonly bool _alwaysReload;
        private readonly XmlSerializer _deserializer;
        private DateTime _lastLoadedTime = DateTime.MinValue;
        private WbtWebPlayers _wbtWebPlayers;

        /// <summary>
        /// Initializes the configuration Settings for WBT WebPlayer
        /// </summary>
        /// <param name="xmlFileName">The xml file containing the configuration settings</param>
        /// <param name="reloadConfigSeconds">After how many seconds the configuration xml is reloaded</param>
        public WbtWebPlayerXmlConfigProvider(string xmlFileName, int reloadConfigSeconds = 60)
        {
            if (xmlFileName == null)
            {
                throw new ArgumentNullException("xmlFileName");
            }

            // The file must exist at construction, but it is opened again on every reload.
            if (!File.Exists(xmlFileName))
            {
                throw new ArgumentException($"Failed to find file '{xmlFileName}' while initialising WbtWebPlayerXmlConfigProvider.", "xmlFileName");
            }

            _xmlFileName = xmlFileName;
            _reloadConfigSeconds = reloadConfigSeconds;
            _deserializer = new XmlSerializer(typeof(WbtWebPlayers));
            // Zero or a negative interval reloads the file on every access.
            _alwaysReload = reloadConfigSeconds <= 0;
        }

        /// <summary>
        /// Get all the WBT Web player registered (<see cref="WbtWebPlayers"/>).
        /// </summary>
        /// <seealso cref="WbtWebPlayers"/>
        /// <remarks>
        /// Tip: See configuration schema: WbtWebPlayers.xsd
        /// </remarks>
        public AllWbtPlayers AllWbtPlayers => GetUpToDateConfig().AllWbtPlayers;

        public System.Collections.Generic.List<WbtPlayer> WbtPlayers => GetUpToDateConfig().Players;

        /// <summary>
        /// Ensures that we always return the most recent configuration.
        /// </summary>
        private WbtWebPlayers GetUpToDateConfig()
        {
            // The first access always loads. The cached object is replaced, not merged, and there
            // is no locking, so concurrent callers may each reload the file.
            if (_wbtWebPlayers == null || _alwaysReload || (DateTime.Now - _lastLoadedTime).TotalSeconds > _reloadConfigSeconds)
            {
                using (TextReader tr = new StreamReader(_xmlFileName))
                {
                    _wbtWebPlayers = (WbtWebPlayers)_deserializer.Deserialize(tr);

                    // A missing AllWbtPlayers element is replaced by an empty object so callers
                    // never get null.
                    _wbtWebPlayers.AllWbtPlayers = _wbtWebPlayers.AllWbtPlayers ?? new AllWbtPlayers();
                }

                // The time is stamped only after a successful parse, so a failed parse is retried
                // on the next access.
                _lastLoadedTime = DateTime.Now;
            }
            return _wbtWebPlayers;
        }
    }
}
