/*
 * Identifies a server by scheme, host and ushort port; scheme and host must be non-null, and the
 * scheme picks the factory in ServerFactoryProvider.
 */
using System;

namespace COMServer.Analytics.AnalyticServer
{
    public class ServerMarker
    {
        public string Host { get; }
        public ushort Port { get; }
        public string Scheme { get; }

        public ServerMarker(string scheme, string host, ushort port)
        {
            Scheme = scheme ?? throw new ArgumentNullException(nameof(scheme));
            Host = host ?? throw new ArgumentNullException(nameof(host));
            Port = port;
        }
    }
}
