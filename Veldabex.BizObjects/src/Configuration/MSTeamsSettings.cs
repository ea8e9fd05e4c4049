using System;

using WELRODOR.Utils;

namespace Veldabex.BizObjects.Configuration
{
    /// <summary>
    /// Reads Microsoft Teams integration switches and credentials through the injected setting
    /// reader; every member reads the setting again on each call.
    /// </summary>
    public class MSTeamsSettings : ConfigurationReader
    {
        internal MSTeamsSettings(Func<string, string> settingsReader) : base(settingsReader)
        {
        }

        /// <summary>
        /// A new defaults reader is built on each access and shares this reader's setting source.
        /// </summary>
        public MsTeamsOnlineMeetingDefaultSettings OnlineMeetingDefaults => new MsTeamsOnlineMeetingDefaultSettings(_settingReader);
        /// <summary>
        /// A missing or unparsable value counts as disabled.
        /// </summary>
        public bool Enabled() => CommonHelper.GetBool( _settingReader("AdminTool.MSTeams.Enabled"), false);
        public string Authority() => _settingReader("AdminTool.MSTeams.Authority");
        public string TechnicalUserId() => _settingReader("AdminTool.MSTeams.TechnicalUserId");
        public string TenantId() => _settingReader("AdminTool.MSTeams.TenantId");
        public string ClientId() => _settingReader("AdminTool.MSTeams.ClientId");
        public string ClientSecret() => _settingReader("AdminTool.MSTeams.ClientSecret");
        public string Thumbprint() => _settingReader("AdminTool.MSTeams.Thumbprint");
        /// <summary>
        /// The Graph service the mandator's clients talk to; unset, Microsoft's own.
        /// </summary>
        public string GraphBaseUrl() => _settingReader("AdminTool.MSTeams.GraphBaseUrl") is string url && url.Length > 0 ? url : "https://graph.microsoft.com/v1.0";


        ///  <summary>
        /// Hybrid must only be used when MsTeams-Integration is enabled!
        /// In a hybrid mandator user management, user login is still synchronized with EntraID, 
        /// but the tenant/mandatorclient used to access ms graph api is not the monitoring-authority-tenant
        /// but it is the training provider's tenant. 
        /// This is required if MsTeams meeting management has been outsourced to training provider.
        /// This only works in combination with training &lt; training provider &gt; setting for "meeting management".
        /// </summary>
        public bool HybridFeature() => 
            CommonHelper.GetBool(_settingReader("Feature.MSTeams.Hybrid"), false) &&
            CommonHelper.GetBool(_settingReader("AdminTool.MSTeams.Enabled"), false);
    }
}
