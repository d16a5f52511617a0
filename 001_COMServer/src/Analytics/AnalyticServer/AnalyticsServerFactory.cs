/*
 * Builds an AnalyticsServer from a marker and credential for ServerFactoryProvider.
 */
namespace COMServer.Analytics.AnalyticServer
{
    public class AnalyticsServerFactory : IServerFactory
    {
        public IServer CreateServer(ServerMarker marker, Credential credential) =>
            new AnalyticsServer(marker, credential);
    }
}
