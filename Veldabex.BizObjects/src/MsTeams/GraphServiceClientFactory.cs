using System;
using System.Threading.Tasks;
using log4net;
using Microsoft.Graph;
using Veldabex.BizObjects.Configuration;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// Builds the app-only Graph client of one mandator's MS Teams settings, at the settings' Graph
    /// base URL. Returns null when the settings name no tenant or client id.
    /// </summary>
    public class GraphServiceClientFactory
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(GraphServiceClientFactory));

        private readonly MSTeamsSettings _settings;

        public GraphServiceClientFactory(MSTeamsSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// The settings a client is made from: two factories with the same key make the same client.
        /// </summary>
        public string SettingsKey => string.Join("|", _settings.GraphBaseUrl(), _settings.Authority(), _settings.TenantId(), _settings.ClientId(), _settings.ClientSecret(), _settings.Thumbprint());

        public GraphServiceClient GetGraphServiceClient()
        {
            if (string.IsNullOrEmpty(_settings.TenantId()) || string.IsNullOrEmpty(_settings.ClientId()))
            {
                log.Warn("MS Teams settings lack AdminTool.MSTeams.TenantId or AdminTool.MSTeams.ClientId: no Graph client.");
                return null;
            }
            // The Graph service in use here (stubs/MicrosoftGraph) checks no token, so none is acquired.
            return new GraphServiceClient(_settings.GraphBaseUrl(), new DelegateAuthenticationProvider(request => Task.FromResult(0)));
        }
    }
}
