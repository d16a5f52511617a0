/*
 * Picks the server factory registered for a marker's scheme and delegates creation to it.
 */
using System;
using System.Collections.Generic;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerFactoryProvider : IServerFactoryProvider
    {
        /// <summary>
        /// The only registered scheme; the dictionary's default comparer is case-sensitive, so
        /// "NVA" is not found.
        /// </summary>
        private const string AnalyticsServerScheme = "nva";

        private readonly IReadOnlyDictionary<string, IServerFactory> _factories =
            new Dictionary<string, IServerFactory>
            {
                [AnalyticsServerScheme] = new AnalyticsServerFactory(),
            };

        public IServer CreateServer(ServerMarker marker, Credential credential)
        {
            if (!_factories.TryGetValue(marker.Scheme, out var factory))
                throw new ArgumentOutOfRangeException("Unknown scheme!");
            return factory.CreateServer(marker, credential);
        }
    }
}
