/*
 * Maps a marker's scheme to the factory that builds its server, and only "nva" is registered. Any
 * other scheme throws ArgumentOutOfRangeException, and the dictionary lookup is case-sensitive, so
 * "NVA" is unknown.
 */
using System;
using System.Collections.Generic;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerFactoryProvider : IServerFactoryProvider
    {
        private const string AnalyticsServerScheme = "nva";
        private readonly IReadOnlyDictionary<string, IServerFactory> _factories = new Dictionary<string, IServerFactory>()
        {
            [AnalyticsServerScheme] = new AnalyticsServerFactory()
        };

        public IServer CreateServer(ServerMarker marker, Credential credential)
        {
            if (!_factories.TryGetValue(marker.Scheme, out var serverFactory))
                throw new ArgumentOutOfRangeException("Unknown scheme!");

            return serverFactory.CreateServer(marker, credential);
        }
    }

}
