using System.Collections.Concurrent;
using Microsoft.Graph;

namespace Veldabex.BizObjects.MsTeams
{
    /// <summary>
    /// Hands out one Graph client per mandator's settings, made once by the given factory and kept
    /// for the process. No client is kept while the settings give none.
    /// </summary>
    public class CachedGraphServiceClientFactory
    {
        private static readonly ConcurrentDictionary<string, GraphServiceClient> Clients = new ConcurrentDictionary<string, GraphServiceClient>();

        private readonly GraphServiceClientFactory _factory;

        public CachedGraphServiceClientFactory(GraphServiceClientFactory factory)
        {
            _factory = factory;
        }

        public GraphServiceClient GetGraphServiceClient()
        {
            var key = _factory.SettingsKey;
            if (Clients.TryGetValue(key, out var client))
            {
                return client;
            }
            client = _factory.GetGraphServiceClient();
            return client == null ? null : Clients.GetOrAdd(key, client);
        }
    }
}
